using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Xml;
using MySql.Data.MySqlClient;
using Xunit;

// Each job through the service as it is hosted (run.sh test), on rows the tests write themselves.
public class ServiceTests
{
    /// <summary>
    /// SERVICE_URL and TIENDA_DB override the local defaults.
    /// </summary>
    static readonly string url = Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://127.0.0.1:8080/Service.svc";
    static readonly string conexion = Environment.GetEnvironmentVariable("TIENDA_DB") ?? "server=127.0.0.1;port=3307;database=tienda;uid=tienda;pwd=tienda;SslMode=None;";
    /// <summary>
    /// Today's date as yyyyMMdd, fixed when the class loads. It is used as the FECHA filter of the
    /// catalogue requests.
    /// </summary>
    static readonly string hoy = DateTime.Now.ToString("yyyyMMdd");
    /// <summary>
    /// The limit is raised from the 65536-byte default so that catalogues and Base64 images fit.
    /// xUnit creates a new instance per test, so each test gets its own channel.
    /// </summary>
    readonly IService ws = new ChannelFactory<IService>(new BasicHttpBinding { MaxReceivedMessageSize = 10000000 }, url).CreateChannel();

    /// <summary>
    /// Runs once, before the first test. It seeds tax 1 at 16% and tax 2 at 0%, which every article
    /// made by Articulo uses, so their rates total 16%. KG is the only unit marked with PESA_UND 1.
    /// INSERT IGNORE keeps reruns from failing on existing keys.
    /// </summary>
    static ServiceTests()
    {
        Sql("INSERT IGNORE INTO tblImpuestos (COD_IMP, POR_IMP) VALUES (1, 16), (2, 0)");
        Sql("INSERT IGNORE INTO tblCatUnidades (COD_UND, PESA_UND) VALUES ('PZA', 0), ('CAJA', 0), ('KG', 1)");
    }

    /// <summary>
    /// Used for both reads and writes. It returns the first column of the first row, or null when
    /// there is none.
    /// </summary>
    static object Sql(string sql, params object[] valores)
    {
        using (MySqlConnection cxn = new MySqlConnection(conexion))
        {
            cxn.Open();
            MySqlCommand cmd = new MySqlCommand(sql, cxn);
            for (int i = 0; i < valores.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, valores[i]);
            }
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>
    /// Creates a catalogue row of type 1, not a service and not a package, with taxes 1 and 2 and
    /// an entry date of today, plus its first unit with equivalence 1.
    /// </summary>
    static void Articulo(string codigo, string unidad, decimal preUnd, decimal preIva, string barras, string archivo = "")
    {
        Sql("INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, DES2_ART, COD_IMP, IMP2_ART, ARCHIVO, FEC_ING, COD_TIPO, ES_SERVICIO, ART_PAQ) VALUES (@p0, @p1, '', 1, 2, @p2, CURDATE(), 1, 0, 0)", codigo, "Articulo " + codigo, archivo);
        Unidad(codigo, unidad, 1, preUnd, preIva, barras);
    }

    /// <summary>
    /// EQV_UND is how many base units this unit holds. For example, a CAJA of 12 turns a stock of
    /// 24 into an Existencia of 2.
    /// </summary>
    static void Unidad(string codigo, string unidad, decimal equivalencia, decimal preUnd, decimal preIva, string barras)
    {
        Sql("INSERT INTO tblUndCosPreArt (COD1_ART, COD_UND, EQV_UND, PRE_UND, PRE_IVA, COD_BARRAS, IMPTO_IMP) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 0)", codigo, unidad, equivalencia, preUnd, preIva, barras);
    }

    /// <summary>
    /// Returns null when the XPath matches nothing, which the tests use with Assert.Null to check
    /// that something is absent.
    /// </summary>
    static XmlElement Nodo(string xml, string xpath)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml);
        return (XmlElement)doc.SelectSingleNode(xpath);
    }

    /// <summary>
    /// The invariant culture parses the service's dot-decimal attributes whatever the machine
    /// locale.
    /// </summary>
    static decimal Numero(XmlElement nodo, string atributo)
    {
        return decimal.Parse(nodo.GetAttribute(atributo), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Calls the service's non-public instance method Base64Encode through reflection, so seeded
    /// passwords are stored in the form Login accepts. If that method is renamed or made static,
    /// GetMethod returns null and this call throws.
    /// </summary>
    static string Clave(string texto)
    {
        MethodInfo encode = typeof(Service).GetMethod("Base64Encode", BindingFlags.NonPublic | BindingFlags.Instance);
        return (string)encode.Invoke(new Service(), new object[] { texto });
    }

    /// <summary>
    /// Builds one sale line for register 1, seller V1, warehouse A1 and unit PZA, copying the price
    /// into all three price attributes. Values are concatenated without escaping, so they must not
    /// contain quotes or ampersands.
    /// </summary>
    static string Renglon(string folio, string articulo, string cantidad, string precio)
    {
        return "<Articulo NUM_CAJ=\"1\" CAN_ART=\"" + cantidad + "\" COD1_ART=\"" + articulo + "\" VEN_CAJ=\"V1\" COD_ALM=\"A1\" CAJA_FOLIO=\"" + folio
            + "\" UND_ART=\"PZA\" PREC_ART=\"" + precio + "\" PRECIO_NORMAL=\"" + precio + "\" PRECIO_ART=\"" + precio + "\"/>";
    }

    [Fact]
    public void Login_ValidUser_WrongPassword_AndSellerType()
    {
        // The first user has type 1 and no seller row. The second has type 2 and a seller row of
        // type 2. Both are stored with the same encoded password.
        Sql("INSERT INTO tblUsuarios (COD_USU, PASS1_USU, NOM_USU, ESTATUS, TIP_USU) VALUES ('ana', @p0, 'Ana Ruiz', 0, 1), ('beto', @p0, 'Beto', 0, 2)", Clave("secreto"));
        Sql("INSERT INTO tblVendedores (COD_USU, COD_TIP, COD_STS) VALUES ('beto', 2, 1)");

        // An empty third argument skips the seller-type check. In the checks below, "2" matches
        // the second user's seller type and "1" is refused.
        string ok = ws.Login("ana", "secreto", "");
        // Id 0 means success and Id 1 a rejected login.
        Assert.Equal("0", Nodo(ok, "//Mensaje").GetAttribute("Id"));
        Assert.Equal("Ana Ruiz", Nodo(ok, "//Usuario").GetAttribute("Nombre"));

        XmlElement mal = Nodo(ws.Login("ana", "otra", ""), "//Mensaje");
        Assert.Equal("1", mal.GetAttribute("Id"));
        Assert.Equal("El password no es correcto.", mal.GetAttribute("Descripcion"));

        Assert.Equal("0", Nodo(ws.Login("beto", "secreto", "2"), "//Mensaje").GetAttribute("Id"));
        Assert.Equal("Tipo de vendedor no permitido.", Nodo(ws.Login("beto", "secreto", "1"), "//Mensaje").GetAttribute("Descripcion"));
        Assert.Equal("El usuario no existe.", Nodo(ws.Login("nadie", "x", ""), "//Mensaje").GetAttribute("Descripcion"));
    }

    [Fact]
    public void Articulo_ByCodeAndBarCode_PriceStockImage()
    {
        // Writes a real 2×2 PNG so that ARCHIVO points at an existing file. The reply's Imagen
        // must start with the Base64 form of the PNG signature.
        string archivo = Path.Combine(Path.GetTempPath(), "art-a100.png");
        using (Bitmap bmp = new Bitmap(2, 2))
        {
            bmp.Save(archivo, ImageFormat.Png);
        }
        Articulo("A100", "PZA", 10m, 11.6m, "7500001", archivo);
        Unidad("A100", "CAJA", 12, 100m, 116m, "7500012");
        // Volume tiers exist only for CAJA, at 1 and at 5 boxes.
        Sql("INSERT INTO tblPrecVolum (COD1_ART, COD_UND, CAN_VOL, PRE_IVA) VALUES ('A100', 'CAJA', 1, 110), ('A100', 'CAJA', 5, 105)");
        Sql("INSERT INTO tblExiPorAlmacen (COD1_ART, COD_ALM, EXI_ALM) VALUES ('A100', 'A1', 24)");

        // A lookup by code gives the first unit, PZA, with no tier: Precio and PrecioNormal are
        // PRE_IVA 11.6, PrecioArt is PRE_UND 10, and the stock of 24 is shown as stored.
        XmlElement pieza = Nodo(ws.Articulo("A100", "A1"), "//Articulo");
        Assert.Equal("PZA", pieza.GetAttribute("Unidad"));
        Assert.Equal(11.6m, Numero(pieza, "Precio"));
        Assert.Equal(10m, Numero(pieza, "PrecioArt"));
        Assert.Equal(11.6m, Numero(pieza, "PrecioNormal"));
        Assert.Equal(24m, Numero(pieza, "Existencia"));
        Assert.StartsWith("iVBORw0KGgo", pieza.GetAttribute("Imagen"));

        // A lookup by barcode selects the CAJA row. The tier at 1 (110) undercuts the list price
        // of 116, while the tier at 5 (105) is not reached. PrecioArt is 110 / 1.16 = 94.83,
        // PrecioNormal keeps 116, and the stock is 24 pieces / 12 = 2 boxes.
        XmlElement caja = Nodo(ws.Articulo("7500012", "A1"), "//Articulo");
        Assert.Equal("CAJA", caja.GetAttribute("Unidad"));
        Assert.Equal(110m, Numero(caja, "Precio"));
        Assert.Equal(94.83m, Numero(caja, "PrecioArt"));
        Assert.Equal(116m, Numero(caja, "PrecioNormal"));
        Assert.Equal(2m, Numero(caja, "Existencia"));

        // An unknown code reports through the msn attribute of Mensaje, not through an Articulo
        // element.
        Assert.Equal("No existe el artículo", Nodo(ws.Articulo("NOEXISTE", ""), "//Mensaje").GetAttribute("msn"));
    }

    [Fact]
    public void Cajas_Entrar_Validar_Cerrar()
    {
        // Register 501 has VEN_CAJ 4 and register 502 has VEN_CAJ 1. Only 501 must be listed.
        Sql("INSERT INTO tblCajas (COD_CAJ, DES_CAJ, VEN_CAJ, USO_CAJ) VALUES (501, 'Caja en linea', 4, 0), (502, 'Caja mostrador', 1, 0)");
        string cajas = ws.Cajas();
        Assert.NotNull(Nodo(cajas, "//Caja[@Codigo='501']"));
        Assert.Null(Nodo(cajas, "//Caja[@Codigo='502']"));

        // These steps depend on their order. Entering returns 1 and takes the register, validating
        // then returns 1, and a second entry returns 0 because the register is taken. Closing
        // returns 1 and sets USO_CAJ back to 0. An unknown register gives 2 on entry and a text
        // message on validation.
        Assert.Equal("1", Nodo(ws.CajasEntrar("501"), "//Caja").GetAttribute("Estatus"));
        Assert.Equal("1", Nodo(ws.ValidaCajas("501"), "//Caja").GetAttribute("Estatus"));
        Assert.Equal("0", Nodo(ws.CajasEntrar("501"), "//Caja").GetAttribute("Estatus"));
        Assert.Equal("1", Nodo(ws.CajasCerrar("501"), "//Caja").GetAttribute("Estatus"));
        Assert.Equal(0, Convert.ToInt32(Sql("SELECT USO_CAJ FROM tblCajas WHERE COD_CAJ = 501")));
        Assert.Equal("2", Nodo(ws.CajasEntrar("999"), "//Caja").GetAttribute("Estatus"));
        Assert.Equal("No existe la caja.", Nodo(ws.ValidaCajas("999"), "//Mensaje").InnerText);
    }

    [Fact]
    public void Almacenes_OnlyOnlineType()
    {
        // Only warehouse type 1 is listed.
        Sql("INSERT INTO tblCatAlmacenes (COD_ALM, DES_ALM, COD_TIP) VALUES ('A1', 'Centro', 1), ('B2', 'Bodega', 2)");
        string almacenes = ws.Almacenes();
        Assert.Equal("Centro", Nodo(almacenes, "//Almacen[@Codigo='A1']").GetAttribute("Descripcion"));
        Assert.Null(Nodo(almacenes, "//Almacen[@Codigo='B2']"));
    }

    [Fact]
    public void GuardaNotaVentaEnEspera_SavesLinesWithTotal_AndRejectsBadQuantity()
    {
        Articulo("E1", "PZA", 10m, 11.6m, "");
        Articulo("E2", "PZA", 5m, 5.8m, "");
        // The lines are 2 × 11.60 = 23.20 and 1.5 × 5.80 = 8.70, for a total of 31.90. Since
        // neither line reaches 31.90, the MAX check passes only if a row's IMPORTE_VEN holds the
        // note total.
        string xml = "<DATOS>" + Renglon("ESP-1", "E1", "2", "11.60") + Renglon("ESP-1", "E2", "1.5", "5.80") + "</DATOS>";
        XmlElement r = Nodo(ws.GuardaNotaVentaEnEspera(xml), "//Respuesta");
        Assert.Equal("0", r.GetAttribute("Codigo"));
        Assert.Equal("Venta guardada.", r.GetAttribute("Mensaje"));
        Assert.Equal(2L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'ESP-1'")));
        Assert.Equal(31.9m, Convert.ToDecimal(Sql("SELECT MAX(IMPORTE_VEN) FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'ESP-1'")));

        // A quantity that is not a number is refused with Codigo 1.
        string malo = "<DATOS>" + Renglon("ESP-2", "E1", "dos", "11.60") + "</DATOS>";
        Assert.Equal("1", Nodo(ws.GuardaNotaVentaEnEspera(malo), "//Respuesta").GetAttribute("Codigo"));

        // The first line names an unknown article. No row is kept for ESP-3, not even the valid
        // second line, so a note is saved whole or not at all.
        string parcial = "<DATOS>" + Renglon("ESP-3", "NOEXISTE", "1", "5") + Renglon("ESP-3", "E1", "1", "11.60") + "</DATOS>";
        Assert.Equal("1", Nodo(ws.GuardaNotaVentaEnEspera(parcial), "//Respuesta").GetAttribute("Codigo"));
        Assert.Equal(0L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'ESP-3'")));
    }

    [Fact]
    public void GuardaNotaVentaEnEspera_LicensedApplication_IsRefused()
    {
        Articulo("L1", "PZA", 10m, 11.6m, "");
        // An Aplicacion element makes the save depend on the licence check. With no row in
        // tblServicioSelec the reply says no user is defined.
        string xml = "<DATOS><Aplicacion id=\"63\"/>" + Renglon("LIC-1", "L1", "1", "11.60") + "</DATOS>";
        Assert.Equal("No existe usuario definido.", Nodo(ws.GuardaNotaVentaEnEspera(xml), "//Respuesta").GetAttribute("Mensaje"));

        Sql("INSERT INTO tblServicioSelec (PSE_USUARIO) VALUES ('tienda1')");
        XmlElement r = Nodo(ws.GuardaNotaVentaEnEspera(xml), "//Respuesta");
        Assert.Equal("1", r.GetAttribute("Codigo"));
        Assert.Equal("Servicio no asignado.", r.GetAttribute("Mensaje").Trim());
        Assert.Equal(0L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'LIC-1'")));
    }

    [Fact]
    public void ValidaFolioEnEspera_UsedAndFree()
    {
        // Any tblVentaEnEspera row with this folio marks it as used, while LIBRE-1 has no row.
        Sql("INSERT INTO tblVentaEnEspera (CAJA_FOLIO, COD1_ART) VALUES ('USADO-1', 'X')");
        XmlElement usado = Nodo(ws.ValidaFolioEnEspera("USADO-1"), "//Respuesta");
        Assert.Equal("1", usado.GetAttribute("Codigo"));
        Assert.Equal("Código ya utilizado.", usado.GetAttribute("Mensaje"));
        Assert.Equal("0", Nodo(ws.ValidaFolioEnEspera("LIBRE-1"), "//Respuesta").GetAttribute("Codigo"));
    }

    [Fact]
    public void ListaVendedores_OfType()
    {
        // Both users have type 2, with seller types 3 and 4. Asking for type 3 must list only the
        // first, with its password attribute blanked.
        Sql("INSERT INTO tblUsuarios (COD_USU, PASS1_USU, NOM_USU, ESTATUS, TIP_USU) VALUES ('vero', @p0, 'Vero', 0, 2), ('raul', @p0, 'Raul', 0, 2)", Clave("v123"));
        Sql("INSERT INTO tblVendedores (COD_USU, COD_TIP, COD_STS) VALUES ('vero', 3, 1), ('raul', 4, 1)");
        string lista = ws.ListaVendedores(3);
        Assert.Equal("", Nodo(lista, "//Usuario[@COD_USU='vero']").GetAttribute("PASS1_USU"));
        Assert.Null(Nodo(lista, "//Usuario[@COD_USU='raul']"));
    }

    [Fact]
    public void Validar_ReturnsCompany()
    {
        // REPLACE lets reruns overwrite company 1 instead of failing on its key.
        Sql("REPLACE INTO tblEmpresa (COD_EMPRESA, NOM_COM, RFC1_EMP, CP_EMP) VALUES (1, 'Abarrotes La Prueba', 'XAXX010101000', '44100')");
        XmlElement r = Nodo(ws.Validar(), "//Respuesta");
        Assert.Equal("0", r.GetAttribute("Codigo"));
        Assert.Equal("Abarrotes La Prueba", r.GetAttribute("Nombre"));
        Assert.Equal("44100", r.GetAttribute("CP"));
    }

    [Fact]
    public void CatArticulos_ByDate_ByGrouping_AndPackages()
    {
        Articulo("G1", "PZA", 3m, 3.48m, "");
        Articulo("G2", "PZA", 4m, 4.64m, "");
        // T2 has type 2 and a change date of today. G3 was entered in 2000 and has no change date.
        // In grouping 5, group 51 holds G1 and G3.
        Sql("INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, COD_TIPO, FEC_ING, FEC_CAMBIO) VALUES ('T2', 'Insumo', 2, '2000-01-01', CURDATE()), ('G3', 'Yogur', 1, '2000-01-01', NULL)");
        Sql("INSERT INTO tblCatAgrupacionArt (COD_AGR, DES_AGR, BLOQ_CAMBIO, BLOQ_PCIO, META_VTA) VALUES (5, 'Lacteos', 0, 0, 0)");
        Sql("INSERT INTO tblAgrupacionArt (COD_GPO, DES_GPO) VALUES (51, 'Leches')");
        Sql("INSERT INTO tblGpoArticulos (COD1_ART, COD_GPO, COD_AGR) VALUES ('G1', 51, 5), ('G3', 51, 5)");

        // Asking by today's date gives G2's tax-included unit price of 4.64. T2 is left out even
        // though it changed today.
        string porFecha = ws.CatArticulos("<DATOS><ARTICULO FECHA=\"" + hoy + "\" PRECIOCAT=\"1\" UNDBASE=\"1\"/></DATOS>");
        XmlElement unidad = Nodo(porFecha, "//Articulos[Generales_de_Articulo/@codigo='G2']/Unidades_Articulo");
        Assert.Equal(4.64m, Numero(unidad, "precioimp_unidad"));
        Assert.Null(Nodo(porFecha, "//Generales_de_Articulo[@codigo='T2']"));

        // Filtering by grouping 5 returns G1 with its group name. G2 is not in the grouping, and
        // G3 is grouped but still dropped by the date filter. An empty Mensaje means no error.
        string porGrupo = ws.CatArticulos("<DATOS><ARTICULO FECHA=\"" + hoy + "\"/><ARTAGRUPACION COD_AGR=\"5\"/></DATOS>");
        Assert.Equal("", Nodo(porGrupo, "//Mensaje").InnerText);
        Assert.Equal("Leches", Nodo(porGrupo, "//Articulos[Generales_de_Articulo/@codigo='G1']/Grupo_Agrupacion_Articulo").GetAttribute("des_grupo_art"));
        Assert.Null(Nodo(porGrupo, "//Generales_de_Articulo[@codigo='G2']"));
        Assert.Null(Nodo(porGrupo, "//Generales_de_Articulo[@codigo='G3']"));

        Articulo("PK1", "PZA", 50m, 58m, "");
        // Package PK1 has a modifier on G1 that points at list 7. G2 may replace G1, and list 7
        // holds G2 under the name Bebidas.
        Sql("INSERT INTO tblEncPaquetes (COD1_PAQ, DES1_PAQ) VALUES ('PK1', 'Combo')");
        Sql("INSERT INTO tblModificadores (COD_PAQ, COD_ART, TIPO_MOD, LISTA) VALUES ('PK1', 'G1', 1, 7)");
        Sql("INSERT INTO tblIntercambiables (COD_PAQ, COD_ART, COD_INT, COS_ADI, UND_INT) VALUES ('PK1', 'G1', 'G2', 1, 'PZA')");
        Sql("INSERT INTO tblListasSeleccionables (COD_LISTA, COD_ART, CANT_ING, UND_ING) VALUES (7, 'G2', 1, 'PZA')");
        Sql("INSERT INTO tblListasSeleccNombre (COD_LISTA, NOM_LISTA) VALUES (7, 'Bebidas')");
        // PAQUETE=1 returns each package under Paquetes/Modificadores, with its interchangeable
        // items, list members and list name as child elements.
        string paquetes = ws.CatArticulos("<DATOS><ARTICULO FECHA=\"" + hoy + "\" PAQUETE=\"1\"/></DATOS>");
        Assert.Equal("", Nodo(paquetes, "//Mensaje").InnerText);
        XmlElement modificador = Nodo(paquetes, "//Paquetes/Modificadores[@codigo_paq='PK1']");
        Assert.Equal("G2", ((XmlElement)modificador.SelectSingleNode("Intercambiables")).GetAttribute("codigo_int"));
        Assert.Equal("G2", ((XmlElement)modificador.SelectSingleNode("listas_seleccionables")).GetAttribute("codigo_arti"));
        Assert.Equal("Bebidas", ((XmlElement)modificador.SelectSingleNode("listas_seleccnombre")).GetAttribute("nombre_lista"));
    }

    [Fact]
    public void CatalogoBascula_GivesScaleCodeAndLookupPrices()
    {
        // KG is the weighed unit, and the article has a single tier at 1 with price 22.
        Articulo("MANZANA-R", "KG", 20m, 23.2m, "");
        Sql("INSERT INTO tblPrecVolum (COD1_ART, COD_UND, CAN_VOL, PRE_IVA) VALUES ('MANZANA-R', 'KG', 1, 22)");
        string catalogo = ws.CatalogoBascula("<DATOS><ARTICULO FECHA=\"" + hoy + "\"/></DATOS>");
        XmlElement articulo = Nodo(catalogo, "//Articulos[Generales_de_Articulo/@descripcion1='Articulo MANZANA-R']");
        string codigo = ((XmlElement)articulo.SelectSingleNode("Generales_de_Articulo")).GetAttribute("codigo");
        // The catalogue assigns a scale code of 9 followed by four digits and must also store it
        // in tblCodArticuloExtra.
        Assert.Matches("^9[0-9]{4}$", codigo);
        Assert.Equal(codigo, Convert.ToString(Sql("SELECT CODART_EXTRA FROM tblCodArticuloExtra WHERE COD_ART = 'MANZANA-R'")));
        XmlElement unidad = (XmlElement)articulo.SelectSingleNode("Unidades_Articulo");
        // The tier replaces 23.2: 22 with tax, and 22 / 1.16 = 18.965… rounded to 18.97 without
        // tax.
        Assert.Equal(22m, Numero(unidad, "precioimp_unidad"));
        Assert.Equal(18.97m, Numero(unidad, "precio_unidad"));
    }

    [Fact]
    public void GuardaNotaDeVenta_RecordsNoteAndPayment()
    {
        // One line of 3 × 10.50 = 31.50 and one payment of 31.50. The reply's Folio keys both the
        // note and its payments.
        string xml = "<DATOS>" + Renglon("NV-1", "E9", "3", "10.50") + "<Pago IMPORTE=\"31.50\"/></DATOS>";
        XmlElement r = Nodo(ws.GuardaNotaDeVenta(xml), "//Respuesta");
        Assert.Equal("0", r.GetAttribute("Codigo"));
        string folio = r.GetAttribute("Folio");
        Assert.Equal(31.5m, Convert.ToDecimal(Sql("SELECT TOTAL FROM tblNotasVenta WHERE FOLIO = @p0", folio)));
        Assert.Equal(31.5m, Convert.ToDecimal(Sql("SELECT SUM(IMPORTE) FROM tblPagosNotasVenta WHERE FOLIO = @p0", folio)));
    }

    [Fact]
    public void PagoNotaDeVenta_UnknownFolio_Fails()
    {
        // An unknown folio yields Codigo 1, with the folio number carried in the message.
        XmlElement r = Nodo(ws.PagoNotaDeVenta("<DATOS><Pago IMPORTE=\"5\"/></DATOS>", "999999"), "//Respuesta");
        Assert.Equal("1", r.GetAttribute("Codigo"));
        Assert.Contains("999999", r.GetAttribute("Mensaje"));
    }

    [Fact]
    public void GeneraFolioReferencia_GivesANewFolioEachCall()
    {
        // Two calls must return different, non-empty folios.
        XmlElement uno = Nodo(ws.GeneraFolioReferencia(), "//Respuesta");
        XmlElement dos = Nodo(ws.GeneraFolioReferencia(), "//Respuesta");
        Assert.Equal("0", uno.GetAttribute("Codigo"));
        Assert.NotEqual("", uno.GetAttribute("Folio"));
        Assert.NotEqual(uno.GetAttribute("Folio"), dos.GetAttribute("Folio"));
    }
}
