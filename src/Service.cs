/*
 * Implements IService as a set of operations that each return an XML string rooted at DATOS. The
 * operations cover user login, article lookup with price, stock and image, online-sale registers
 * and warehouses, held sales written to tblVentaEnEspera, sale notes and payments passed on to the
 * remote NotaDeVenta service, and article catalogs for synchronization and for scales. Most
 * methods open their own clsBaseDatos and build SQL by concatenation, running values through Texto
 * for quoted text or Numero for numbers; where a try block is present, exceptions become message
 * text inside the XML. GuardaNotaDeVenta hands the folio returned by the remote service to
 * PagoNotaDeVenta. GuardaNotaVentaEnEspera reaches Valida, which keeps the remote license answer
 * in static fields shared by every request.
 */
using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.ServiceModel;
using System.Text;
using System.IO;

using MySql.Data.MySqlClient;

using NotaDeVenta;
using PS_ControlPrecios;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Configuration;
using System.ServiceModel.Activation;


/// <summary>
/// Each public operation creates its own clsBaseDatos, XmlDocument and service clients, so nothing
/// carries over between calls through the instance except imgDefault. The three static fields at
/// the end are different: they are shared by every instance and every request thread.
/// </summary>
public class Service : IService
{
    #region "Acceso"
    /// <summary>
    /// Fallback value for the Imagen attribute in Articulo. It is used when an article has no file
    /// or stored image, when the stored image reads back as a raw byte array, and when loading the
    /// image throws.
    /// </summary>
    string imgDefault = "";
    /// <summary>
    /// Checks, in this order, that the user exists, that the password matches the decrypted stored
    /// one, that the status is not "9", and then either that the user type is 0 or 1, or that the
    /// user is an active vendor of the requested tipoVendedor. It returns a Mensaje element with Id
    /// "0" on success or "1" with a reason. A Usuario element is added first, but only on success.
    /// </summary>
    public string Login(string usuario, string password, string tipoVendedor)
    {

        clsBaseDatos BD = new clsBaseDatos();
        // Starts as failure. Only the two accepting branches below set it to "0", so any path that
        // is not explicitly accepted reports Id "1".
        string msn = "1";
        string txtMensaje = "";
        // Only the first matching row is used by every later check. Texto doubles quotes, so a
        // name such as 12'A is looked up as the literal 12''A inside the quotes.
        DataTable dtUsuarios = BD.datatableBD("SELECT * FROM tblUsuarios WHERE COD_USU = '" + Texto(usuario) + "'");
        DataTable dtVendedores;
        #region "Datos acceso"

        if (dtUsuarios.Rows.Count > 0)
        {
            // PASS1_USU holds Base64 text of TripleDES ciphertext. Base64Decode turns it back into
            // plain text, which is compared with the received password by exact, case-sensitive
            // string equality. If decryption fails, Decrypt returns null and UTF8.GetString
            // throws; this method has no catch around it.
            if (password == Base64Decode(dtUsuarios.Rows[0]["PASS1_USU"].ToString()))
            {
                // Status "9" blocks the login. Its wording is then read from tblStatUsuarios for
                // the message.
                if (dtUsuarios.Rows[0]["ESTATUS"].ToString() != "9")
                {
                    // User types "0" and "1" are accepted without any vendor lookup, so
                    // tipoVendedor is ignored for them.
                    if (dtUsuarios.Rows[0]["TIP_USU"].ToString() == "0" || dtUsuarios.Rows[0]["TIP_USU"].ToString() == "1")
                    {
                        msn = "0";
                    }
                    else
                    {
                        // Every other user type needs a row in tblvendedores. Only the first row's
                        // type and status are examined.
                        dtVendedores = BD.datatableBD("SELECT COD_TIP, COD_STS FROM tblvendedores WHERE COD_USU = '" + Texto(usuario) + "'");
                        if (dtVendedores.Rows.Count > 0)
                        {
                            // Compared as text, so a requested type of "01" does not match a
                            // stored "1".
                            if (dtVendedores.Rows[0]["COD_TIP"].ToString() == tipoVendedor)
                            {
                                // Only COD_STS "1" counts as active. Any other value produces the
                                // cancelled-vendor message.
                                if (dtVendedores.Rows[0]["COD_STS"].ToString() == "1")
                                {
                                    msn = "0";
                                }
                                else
                                {
                                    txtMensaje = "El vendedor cancelado.";
                                }
                            }
                            else
                            {
                                txtMensaje = "Tipo de vendedor no permitido.";
                            }
                        }
                        else
                        {
                            txtMensaje = "El usuario no es vendedor.";
                        }
                    }
                }
                else
                {
                    // ESTATUS goes into the query unquoted, as a number. The status description is
                    // lowercased and appended, so the message reads as one sentence.
                    txtMensaje = "El usuario se encuentra " + BD.stringValor("SELECT DES_EST FROM tblStatUsuarios WHERE COD_EST = " + dtUsuarios.Rows[0]["ESTATUS"].ToString()).ToLower();
                }
            }
            else
            {
                txtMensaje = "El password no es correcto.";
            }
        }
        else
        {
            txtMensaje = "El usuario no existe.";
        }
        #endregion
        #region "Xml acceso"
        XmlDocument myXmlDocument = new XmlDocument();
        myXmlDocument.LoadXml("<DATOS></DATOS>");

        if (msn == "0" && dtUsuarios.Rows.Count > 0)
        {
            XmlElement elementCodigo = myXmlDocument.CreateElement("Usuario");
            // Success cannot be reached with ESTATUS "9", so in this branch Estatus is always
            // written as "1".
            elementCodigo.SetAttribute("Estatus", dtUsuarios.Rows[0]["ESTATUS"].ToString() != "9" ? "1" : "0");
            elementCodigo.SetAttribute("Tipo", dtUsuarios.Rows[0]["TIP_USU"].ToString());
            elementCodigo.SetAttribute("Nombre", dtUsuarios.Rows[0]["NOM_USU"].ToString());
            myXmlDocument.DocumentElement.AppendChild(elementCodigo);
        }
        // The Mensaje element is appended in every case, after Usuario when that exists. A
        // successful answer therefore looks like <DATOS><Usuario Estatus="1" Tipo=".."
        // Nombre=".."/><Mensaje Id="0" Descripcion=""/></DATOS>.
        XmlElement elementCodigoMsn = myXmlDocument.CreateElement("Mensaje");
        elementCodigoMsn.SetAttribute("Id", msn);
        elementCodigoMsn.SetAttribute("Descripcion", txtMensaje);
        myXmlDocument.DocumentElement.AppendChild(elementCodigoMsn);

        #endregion
        return myXmlDocument.InnerXml;
    }
    #endregion
    #region "Venta en línea"
    /// <summary>
    /// Datos, precio, existencia e imagen del artículo
    /// </summary>
    /// <param name="articulo">código de artículo o código de barras</param>
    /// <param name="almacen">código de almacén</param>
    /// <returns></returns>
    public string Articulo(string articulo, string almacen)
    {
        // Sets the thread culture so Convert.ToDecimal and decimal ToString in this method follow
        // es-MX formatting. The setting stays on the request thread after the method returns.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-MX", false);
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("es-MX", false);
        clsBaseDatos BD = new clsBaseDatos();

        #region "Variables"
        string txtMensaje = "";
        string txtCodigoTMP = "";
        string txtMsn = "";
        XmlDocument myXmlDocument = new XmlDocument();
        System.Drawing.Image img;
        byte[] arrBinary;

        DataTable dt = new DataTable();
        DataTable dtCodigo = new DataTable();
        #endregion

        #region "Articulo y código de barras"
        try
        {
            // The lookup tries three sources in order. First it tries a barcode in
            // tblUndCosPreArt, which also fixes the unit to price. Next it tries the article code
            // itself, and last an alternate code in tblCodArticuloExtra. Only the first source
            // that yields a code is used.
            dtCodigo = BD.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD_BARRAS = '" + Texto(articulo) + "'");
            if (dtCodigo.Rows.Count > 0)
            {
                // The code taken from the first barcode row comes from the database, so it is
                // concatenated without Texto.
                txtCodigoTMP = dtCodigo.Rows[0]["COD1_ART"].ToString();
                dt = BD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + txtCodigoTMP + "'");
            }
            else
            {
                dt = BD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + Texto(articulo) + "'");
                // The alternate-code table is consulted only when the direct code finds no
                // article. An empty answer from stringValor leaves dt empty, which leads to the
                // not-found message.
                if (dt.Rows.Count == 0)
                {
                    txtCodigoTMP = BD.stringValor("SELECT COD_ART FROM tblCodArticuloExtra WHERe CODART_EXTRA = '" + Texto(articulo) + "';");
                    if (txtCodigoTMP.Length > 0)
                    {
                        dt = BD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + txtCodigoTMP + "'");
                    }
                }

            }
        }
        catch (Exception ex)
        {
            // The exception text is kept in txtMsn, and the finally block still builds a response.
            // If dt is still empty, that text is replaced by the not-found message.
            txtMsn = ex.Message;
        }
        finally
        {

            // Runs after both success and failure. Any article rows found produce one Articulo
            // element each, under a leading Mensaje element.
            if (dt.Rows.Count > 0)
            {
                myXmlDocument.LoadXml("<DATOS><Mensaje msn=\"" + txtMsn + "\"/></DATOS>");

                // One price calculator serves all rows. Its PrecioConImpuestos, PrecioSinImpuestos
                // and PrecioAntesDeOferta are read right after each DevuelvePrecio call, so those
                // reads must stay after the call they belong to.
                PS_ControlPrecios.DevuelvePrecios DP = new PS_ControlPrecios.DevuelvePrecios();

                foreach (DataRow FILA in dt.Rows)
                {
                    XmlElement elementCodigo = myXmlDocument.CreateElement("Articulo");
                    // Divisor that turns stock counted in base units into the unit being priced.
                    // It starts at 1 and is replaced by that unit's EQV_UND.
                    decimal equivalencia = 1;
                    if (dtCodigo.Rows.Count > 0)
                    {
                        // When a barcode matched, the price is asked for in the barcode's unit,
                        // and that unit is reported back. txtMensaje is passed by ref, so the call
                        // may overwrite it.
                        DP.DevuelvePrecio(clsBaseDatos.cxnBD, ref txtMensaje, FILA["COD1_ART"].ToString(), 1, dtCodigo.Rows[0]["COD_UND"].ToString(), 1, 0, false, true);
                        elementCodigo.SetAttribute("Precio", DP.PrecioConImpuestos.ToString());
                        elementCodigo.SetAttribute("Unidad", dtCodigo.Rows[0]["COD_UND"].ToString());
                        elementCodigo.SetAttribute("PrecioArt", DP.PrecioSinImpuestos.ToString());
                        elementCodigo.SetAttribute("PrecioNormal", DP.PrecioAntesDeOferta.ToString());
                        // Prefixing "0" lets an empty EQV_UND parse as 0 instead of throwing; "12"
                        // becomes "012", which is still 12.
                        equivalencia = Convert.ToDecimal("0" + dtCodigo.Rows[0]["EQV_UND"].ToString());
                    }
                    else
                    {
                        // Without a barcode the base unit, the row with EQV_UND = 1, is priced.
                        // Rows[0] requires the article to have such a row; otherwise an exception
                        // is thrown here inside the finally block.
                        DataTable dtUndBase = BD.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART = '" + FILA["COD1_ART"].ToString() + "' AND EQV_UND=1;");
                        DP.DevuelvePrecio(clsBaseDatos.cxnBD, ref txtMensaje, FILA["COD1_ART"].ToString(), 1, dtUndBase.Rows[0]["COD_UND"].ToString(), 1, 0, false, true);
                        elementCodigo.SetAttribute("Precio", DP.PrecioConImpuestos.ToString());
                        elementCodigo.SetAttribute("Unidad", dtUndBase.Rows[0]["COD_UND"].ToString());
                        elementCodigo.SetAttribute("PrecioArt", DP.PrecioSinImpuestos.ToString());
                        elementCodigo.SetAttribute("PrecioNormal", DP.PrecioAntesDeOferta.ToString());
                        equivalencia = Convert.ToDecimal("0" + dtUndBase.Rows[0]["EQV_UND"].ToString());
                    }

                    string txtSQLExi = "";
                    if (almacen.Length > 0)
                    {
                        txtSQLExi = "SELECT EXI_ALM FROM tblExiPorAlmacen WHERE COD1_ART = '" + FILA["COD1_ART"].ToString() + "' AND COD_ALM = '" + Texto(almacen) + "';";
                    }
                    else
                    {
                        //Si no se recibe el almacén, se suman las existencias de los almacenes tipo 1
                        txtSQLExi = "SELECT  SUM(EXI_ALM) FROM tblExiPorAlmacen as a INNER JOIN tblcatalmacenes as b ON a.COD_ALM = b.COD_ALM WHERE b.COD_TIP=1 AND a.COD1_ART = '" + FILA["COD1_ART"].ToString() + "';";
                    }
                    // The stock query returns one value as text. For a warehouse that has no row,
                    // or a sum over no rows, it can come back empty.
                    string txtExiActual = BD.stringValor(txtSQLExi);
                    // An empty answer is treated as zero stock.
                    decimal exiActual = Convert.ToDecimal(txtExiActual.Length == 0 ? "0" : txtExiActual);
                    // Worked example: 24 base units with a box unit of EQV_UND 12 gives 24 / 12 =
                    // 2 boxes.
                    exiActual = exiActual / equivalencia;
                    // Zero or negative stock is shown as "--". Positive stock is rounded to three
                    // decimals, so 10 units in a unit of 3 shows 3.333.
                    elementCodigo.SetAttribute("Existencia", exiActual > 0 ? Math.Round(exiActual, 3).ToString() : "--");


                    elementCodigo.SetAttribute("Codigo", FILA["COD1_ART"].ToString());
                    elementCodigo.SetAttribute("Descripcion", FILA["DES1_ART"].ToString());
                    // Any failure while reading an image only downgrades Imagen to imgDefault, so
                    // a missing file or bad data never loses the article's price and stock.
                    try
                    {
                        // Image priority: the file path in ARCHIVO first, then the stored
                        // IMGBIT_ART column, then the default.
                        if (FILA["ARCHIVO"].ToString().Length > 0)
                        {
                            // Image.FromFile keeps the file open until the image is disposed. The
                            // image is converted to bytes first and disposed right after.
                            img = System.Drawing.Image.FromFile(FILA["ARCHIVO"].ToString());
                            arrBinary = ConvierteImagen(img);
                            img.Dispose();
                            if (Convert.ToBase64String(arrBinary) != "System.Byte[]")
                            {
                                // Sends the image bytes as Base64 text.
                                elementCodigo.SetAttribute("Imagen", Convert.ToBase64String(arrBinary));
                            }
                            else
                            {
                                elementCodigo.SetAttribute("Imagen", imgDefault);
                            }
                        }
                        else if (FILA["IMGBIT_ART"].ToString().Length > 0)
                        {
                            // On MySQL the stored image is cast to utf8 character data in the
                            // query, so stringValor hands back text that can be placed straight
                            // into the attribute.
                            if (clsBaseDatos.tipo == "MySQL")
                            {
                                txtSQLExi = "SELECT CAST( IMGBIT_ART AS CHAR(1000000) CHARACTER SET utf8) FROM tblCatArticulos WHERE COD1_ART = '" + FILA["COD1_ART"].ToString() + "';";
                                txtMsn = BD.stringValor(txtSQLExi);
                                // "System.Byte[]" is what a byte array's ToString returns. This
                                // test rejects values that came back as raw bytes rather than
                                // text, as well as empty ones.
                                if (txtMsn.Length > 0 && txtMsn != "System.Byte[]")
                                {
                                    elementCodigo.SetAttribute("Imagen", txtMsn);
                                }
                                else
                                {
                                    // Falls back to the company image of tblempresa COD_EMPRESA 1,
                                    // read with the same cast.
                                    txtSQLExi = "SELECT CAST(IMGBIT_EMPRESA AS CHAR(1000000) CHARACTER SET utf8) FROM tblempresa WHERE COD_EMPRESA=1;";
                                    txtMsn = BD.stringValor(txtSQLExi);
                                    if (txtMsn.Length > 0 && txtMsn != "System.Byte[]")
                                    {
                                        elementCodigo.SetAttribute("Imagen", txtMsn);
                                    }
                                    else
                                    {
                                        elementCodigo.SetAttribute("Imagen", imgDefault);
                                    }
                                }
                            }
                            else
                            {
                                // On other database types the column value from the row already in
                                // memory is used. A binary column shows up as "System.Byte[]" and
                                // triggers the company-image fallback.
                                if (FILA["IMGBIT_ART"].ToString() != "System.Byte[]")
                                {
                                    elementCodigo.SetAttribute("Imagen", FILA["IMGBIT_ART"].ToString());
                                }
                                else
                                {
                                    txtSQLExi = "SELECT IMGBIT_EMPRESA FROM tblempresa WHERE COD_EMPRESA=1;";
                                    string txtImgEmpresa = BD.stringValor(txtSQLExi);
                                    if (txtImgEmpresa.Length > 0 && txtImgEmpresa != "System.Byte[]")
                                    {
                                        elementCodigo.SetAttribute("Imagen", txtImgEmpresa);
                                    }
                                    else
                                    {
                                        elementCodigo.SetAttribute("Imagen", imgDefault);
                                    }
                                }
                            }
                        }
                        else
                        {
                            elementCodigo.SetAttribute("Imagen", imgDefault);
                        }

                    }
                    catch (Exception)
                    {
                        elementCodigo.SetAttribute("Imagen", imgDefault);
                    }

                    // Articles are appended in the order dt returned them. Every Articulo gets an
                    // Imagen attribute, because each branch above sets one.
                    myXmlDocument.DocumentElement.AppendChild(elementCodigo);
                }
            }
            else
            {
                txtMsn = "No existe el artículo";
                // When no article is found, the response is only <DATOS><Mensaje msn="No existe el
                // artículo"/></DATOS>.
                myXmlDocument.LoadXml("<DATOS><Mensaje msn=\"" + txtMsn + "\"/></DATOS>");
            }

        }
        #endregion
        return myXmlDocument.InnerXml;
    }
    /// <summary>
    /// Convertir imagen
    /// </summary>
    /// <param name="imagen"></param>
    /// <returns></returns>
    private byte[] ConvierteImagen(System.Drawing.Image imagen)
    {
        // ImageConverter serializes the whole Image into a byte array. Articulo then turns that
        // array into Base64.
        System.Drawing.ImageConverter _imageConverter = new System.Drawing.ImageConverter();
        return (byte[])_imageConverter.ConvertTo(imagen, typeof(byte[]));
    }
    /// <summary>
    /// Cajas disponibles para ventas en linea
    /// </summary>
    /// <returns></returns>
    public string Cajas()
    {
        clsBaseDatos BD = new clsBaseDatos();
        string txtMensaje = "";
        XmlDocument myXmlDocument = new XmlDocument();
        DataTable dt = new DataTable();

        try
        {
            // VEN_CAJ = 4 is the filter shared with CajasEntrar and CajasCerrar, so all three
            // operate on the same set of registers.
            dt = BD.datatableBD("SELECT * FROM tblCajas WHERE VEN_CAJ = 4;");
            if (dt.Rows.Count == 0)
            {
                txtMensaje = "No hay cajas para desplegar.";
            }
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
        }
        finally
        {
            // The Mensaje element is always first and is empty when rows exist. Each register adds
            // a Caja element with Codigo and Descripcion. After an exception dt stays empty, so
            // only the message is returned.
            myXmlDocument.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");
            foreach (DataRow myRow in dt.Rows)
            {
                XmlElement elementCodigo = myXmlDocument.CreateElement("Caja");
                elementCodigo.SetAttribute("Codigo", myRow["COD_CAJ"].ToString());
                elementCodigo.SetAttribute("Descripcion", myRow["DES_CAJ"].ToString());
                myXmlDocument.DocumentElement.AppendChild(elementCodigo);
            }

        }
        return myXmlDocument.InnerXml;
    }


    /// <summary>
    /// Returns one Caja element whose Estatus encodes the outcome. "2" means the register was not
    /// found or an error occurred. "1" means it was free (USO_CAJ "0"), with the message "Caja en
    /// uso.", and it is now marked with USO_CAJ = 1. "0" means it was already marked, and nothing
    /// is written.
    /// </summary>
    public string CajasEntrar(string idCaja)
    {
        clsBaseDatos BD = new clsBaseDatos();
        string txtMensaje = "";
        string txtEstatus = "";
        XmlDocument myXmlDocument = new XmlDocument();
        DataTable dt = new DataTable();

        try
        {
            // Numero turns non-numeric input into NULL, and COD_CAJ=NULL matches no row, so an
            // input such as "abc" ends with Estatus "2".
            dt = BD.datatableBD("SELECT * FROM tblCajas WHERE VEN_CAJ = 4 AND COD_CAJ=" + Numero(idCaja) + ";");
            if (dt.Rows.Count == 0)
            {
                txtMensaje = "No existe la caja.";
                txtEstatus = "2";
            }
            else if (dt.Rows[0]["USO_CAJ"].ToString() == "0")
            {
                txtMensaje = "Caja en uso.";
                txtEstatus = "1";
                // Marking the register happens only in this branch. The read and the update are
                // separate statements.
                BD.ejecuta("UPDATE tblCajas SET USO_CAJ = 1 WHERE VEN_CAJ = 4 AND COD_CAJ=" + Numero(idCaja) + ";");
            }
            else
            {
                // Already marked: no update is issued, and the message stays empty.
                txtEstatus = "0";
            }
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
            txtEstatus = "2";
        }
        finally
        {
            // Unlike CajasCerrar, exactly one Caja element is written even when the register was
            // not found or the query threw.
            myXmlDocument.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");
            XmlElement elementCodigo = myXmlDocument.CreateElement("Caja");
            elementCodigo.SetAttribute("Estatus", txtEstatus);
            myXmlDocument.DocumentElement.AppendChild(elementCodigo);
        }
        return myXmlDocument.InnerXml;
    }

    /// <summary>
    /// Undoes CajasEntrar. A register with a non-zero USO_CAJ is set back to 0 and reported with
    /// Estatus "1". A register already at "0" gets Estatus "0" and no write.
    /// </summary>
    public string CajasCerrar(string idCaja)
    {
        clsBaseDatos BD = new clsBaseDatos();
        string txtMensaje = "";
        string txtEstatus = "";
        XmlDocument myXmlDocument = new XmlDocument();
        DataTable dt = new DataTable();

        try
        {
            // Same filter as CajasEntrar. A non-numeric idCaja becomes NULL and finds nothing.
            dt = BD.datatableBD("SELECT * FROM tblCajas WHERE VEN_CAJ = 4 AND COD_CAJ=" + Numero(idCaja) + ";");
            if (dt.Rows.Count == 0)
            {
                txtMensaje = "No existe la caja.";
                txtEstatus = "0";
            }
            else if (dt.Rows[0]["USO_CAJ"].ToString() != "0")
            {
                txtEstatus = "1";
                // Only this branch writes to tblCajas.
                BD.ejecuta("UPDATE tblCajas SET USO_CAJ = 0 WHERE VEN_CAJ = 4 AND COD_CAJ=" + Numero(idCaja) + ";");
            }
            else
            {
                txtEstatus = "0";
            }
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
        }
        finally
        {
            myXmlDocument.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");
            // One Caja element per row read. When the register does not exist, or the query threw,
            // the response has only the Mensaje element and no Caja.
            foreach (DataRow myRow in dt.Rows)
            {
                XmlElement elementCodigo = myXmlDocument.CreateElement("Caja");
                elementCodigo.SetAttribute("Estatus", txtEstatus);
                myXmlDocument.DocumentElement.AppendChild(elementCodigo);
            }

        }
        return myXmlDocument.InnerXml;
    }

    /// <summary>
    /// Reports the raw USO_CAJ of any register, whatever its VEN_CAJ, as the Estatus attribute. A
    /// non-numeric code becomes NULL and yields only the not-found message.
    /// </summary>
    public string ValidaCajas(string codigo)
    {
        clsBaseDatos BD = new clsBaseDatos();
        string txtMensaje = "";
        XmlDocument myXmlDocument = new XmlDocument();
        DataTable dt = new DataTable();

        try
        {
            dt = BD.datatableBD("SELECT * FROM tblCajas WHERE COD_CAJ = " + Numero(codigo) + ";");
            if (dt.Rows.Count == 0)
            {
                txtMensaje = "No existe la caja.";
            }
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
        }
        finally
        {
            myXmlDocument.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");
            foreach (DataRow myRow in dt.Rows)
            {
                XmlElement elementCodigo = myXmlDocument.CreateElement("Caja");
                elementCodigo.SetAttribute("Estatus", myRow["USO_CAJ"].ToString());
                myXmlDocument.DocumentElement.AppendChild(elementCodigo);
            }

        }
        return myXmlDocument.InnerXml;
    }
    /// <summary>
    /// Almacenes disponibles para ventas en línea.
    /// </summary>
    /// <returns></returns>
    public string Almacenes()
    {
        clsBaseDatos BD = new clsBaseDatos();
        string txtMensaje = "";
        XmlDocument myXmlDocument = new XmlDocument();
        DataTable dt = new DataTable();

        try
        {
            // COD_TIP = 1 is the same warehouse type whose stock Articulo sums when no warehouse
            // is given.
            dt = BD.datatableBD("SELECT * FROM tblCatAlmacenes WHERE COD_TIP=1 ;");
            if (dt.Rows.Count == 0)
            {
                txtMensaje = "No hay almacenes para desplegar.";
            }
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
        }
        finally
        {
            myXmlDocument.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");
            foreach (DataRow myRow in dt.Rows)
            {
                XmlElement elementCodigo = myXmlDocument.CreateElement("Almacen");
                elementCodigo.SetAttribute("Codigo", myRow["COD_ALM"].ToString());
                elementCodigo.SetAttribute("Descripcion", myRow["DES_ALM"].ToString());
                myXmlDocument.DocumentElement.AppendChild(elementCodigo);
            }

        }
        return myXmlDocument.InnerXml;
    }
    /// <summary>
    /// Guarda la informacion de la nota detallada.
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    public string GuardaNotaVentaEnEspera(string xml)
    {
        // The process runs in two passes over the same XML. First, an Aplicacion element with id
        // 63 triggers the service check; if it fails, nothing is saved. Second, each Articulo
        // element becomes a tblVentaEnEspera row with IMPORTE_VEN 0. After all rows succeed, the
        // sale total is written into every row of the folio and day. If anything fails, the rows
        // still at 0 are deleted. The es-MX culture governs Convert.ToDecimal and how the decimal
        // values are written into the INSERT text.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-MX", false);
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("es-MX", false);
        clsBaseDatos BD = new clsBaseDatos();
        XmlDocument xDocument = new XmlDocument();

        #region "Variables"
        DataTable dt = new DataTable();
        DataTable dtArticulos = new DataTable();
        string txtSQL = "";
        string txtMensaje = "";
        // Becomes true only through a successful ejecuta. With no Articulo elements it stays false
        // and txtFecha stays empty, so the reply is Codigo "1" with an empty message and nothing
        // is deleted.
        bool bolRespuesta = false;

        decimal decPorDecto = 0;
        string txtISAN = "";


        //Variables por art
        string txtDescripcion = "";
        string txtNumeroCaja = "";
        string txtCantidad = "";
        string txtCodigoArt = "";
        string txtUnidad = "";
        string txtPrecio = "";
        string txtPrecioNormal = "";
        string txtVendedor = "";
        string txtCajaFolio = "";
        string txtFolioVenta = "";
        string txtAlmacen = "";
        string txtFecha = "";
        string txtPrecioArt = "";

        string txtImpuesto1 = "";
        string txtImpuesto2 = "";

        decimal ImporteVen = 0;


        #endregion


        #region "Codigos, almacen y cantidad"
        XmlDocument documentovalida = new XmlDocument();
        // This load is outside any try block, so malformed XML throws to the caller instead of
        // producing a Respuesta.
        documentovalida.LoadXml(xml);

        // The reader walks a re-serialized copy of the document, so attribute reads work on the
        // parsed and normalized text.
        XmlTextReader xmlValida = new XmlTextReader(new StringReader(documentovalida.OuterXml));

        try
        {
            while (xmlValida.Read())
            {
                // Only an Aplicacion element whose id is "63" triggers validation. Without one,
                // the service check is skipped and saving goes ahead.
                if (xmlValida.Name == "Aplicacion" && xmlValida.NodeType == XmlNodeType.Element)
                {
                    switch (xmlValida.GetAttribute("id"))
                    {
                        case "63":
                            // A non-empty result from Valida is the failure text. It blocks the
                            // second pass, because that pass runs only while txtMensaje is empty.
                            txtMensaje = Valida(xmlValida.GetAttribute("id"));
                            break;

                    }
                }
            }
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
            bolRespuesta = false;
        }

        // The first reader was read to the end, so a new one is needed to scan the document again
        // from the start.
        xmlValida = new XmlTextReader(new StringReader(documentovalida.OuterXml));

        try
        {
            if (txtMensaje.Length == 0)
            {

                // Checking txtMensaje in the loop condition stops the pass at the first failing
                // article, leaving its earlier rows to the cleanup in the finally block.
                while (txtMensaje.Length == 0 && xmlValida.Read())
                {
                    if (xmlValida.Name == "Articulo" && xmlValida.NodeType == XmlNodeType.Element)
                    {
                        // Numero returns the text "NULL" for non-numeric values. A CAN_ART of
                        // "abc" then reaches Convert.ToDecimal below, throws a FormatException and
                        // ends the save with that message.
                        txtNumeroCaja = Numero(xmlValida.GetAttribute("NUM_CAJ"));
                        txtCantidad = Numero(xmlValida.GetAttribute("CAN_ART"));
                        txtCodigoArt = Texto(xmlValida.GetAttribute("COD1_ART"));
                        txtVendedor = Texto(xmlValida.GetAttribute("VEN_CAJ"));
                        txtAlmacen = Texto(xmlValida.GetAttribute("COD_ALM"));
                        txtCajaFolio = Texto(xmlValida.GetAttribute("CAJA_FOLIO"));
                        // The raw folio is kept separately for the parameterized DELETE. The
                        // escaped copy in txtCajaFolio is used only where it is concatenated into
                        // SQL.
                        txtFolioVenta = xmlValida.GetAttribute("CAJA_FOLIO");
                        txtUnidad = Texto(xmlValida.GetAttribute("UND_ART"));
                        txtPrecio = Numero(xmlValida.GetAttribute("PREC_ART"));
                        // Not passed through Numero. A missing attribute gives null, which
                        // Convert.ToDecimal reads as 0, so the discount below becomes 0.
                        txtPrecioNormal = xmlValida.GetAttribute("PRECIO_NORMAL");

                        // The server date as eight digits, year first. It is the same for every
                        // row of the request, and the final UPDATE, COUNT and DELETE all match on
                        // it together with the folio.
                        txtFecha = DateTime.Now.ToString("yyyyMMdd");
                        txtPrecioArt = Numero(xmlValida.GetAttribute("PRECIO_ART"));
                        // Reset per article so a value from the previous article cannot leak into
                        // this row when a lookup below finds nothing.
                        txtDescripcion = "";
                        txtImpuesto1 = "";
                        txtImpuesto2 = "";
                        txtISAN = "";
                        #region "Buscando cod art"
                        // The code is resolved in this order: the article code itself, then an
                        // alternate code, then a scale code from tblRelArticuloBascula. If none
                        // match, the code stays as received.
                        dt = BD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART ='" + txtCodigoArt + "';");
                        if (dt.Rows.Count == 0)
                        {
                            dt = BD.datatableBD("SELECT COD_ART FROM tblCodArticuloExtra WHERE CODART_EXTRA ='" + txtCodigoArt + "';");
                            if (dt.Rows.Count == 0)
                            {
                                dt = BD.datatableBD("SELECT COD_ART FROM tblRelArticuloBascula WHERE COD_BASCULA ='" + txtCodigoArt + "';");
                                if (dt.Rows.Count > 0)
                                {
                                    txtCodigoArt = dt.Rows[0]["COD_ART"].ToString();
                                }
                            }
                            else
                            {
                                txtCodigoArt = dt.Rows[0]["COD_ART"].ToString();
                            }
                        }
                        #endregion


                        // Both tables are read again with the resolved code, so alternate and
                        // scale codes are saved as the main article code.
                        dt = BD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART ='" + txtCodigoArt + "';");
                        dtArticulos = BD.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART ='" + txtCodigoArt + "' AND  COD_UND ='" + txtUnidad + "'");

                        #region "Encabezado de articulo"
                        foreach (DataRow FILA in dt.Rows)
                        {
                            txtDescripcion = Texto(FILA["DES1_ART"].ToString());
                            // The percentage of IMP2_ART goes to txtImpuesto1, which fills the
                            // IMP2_ART column. COD_IMP's percentage goes to txtImpuesto2, which
                            // fills IMP1_ART. If the article was not found, both stay empty and
                            // leave empty slots in the INSERT.
                            txtImpuesto1 = BD.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + FILA["IMP2_ART"].ToString());
                            txtImpuesto2 = BD.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + FILA["COD_IMP"].ToString());
                        }
                        #endregion

                        #region "Precio"
                        foreach (DataRow FILA in dtArticulos.Rows)
                        {
                            decimal decPrecioIva = Convert.ToDecimal(FILA["PRE_IVA"].ToString());
                            // Taken from the row for the requested unit. If that unit does not
                            // exist for the article, it stays empty.
                            txtISAN = FILA["IMPTO_IMP"].ToString();
                        }

                        #endregion

                        // Worked example: price 12.5 times quantity 3 gives 37.5. After rounding
                        // to 2 decimals it is added to the sale total.
                        decimal decImporte = Convert.ToDecimal(txtPrecio) * Convert.ToDecimal(txtCantidad);
                        decImporte = Math.Round(decImporte, 2);
                        ImporteVen = ImporteVen + decImporte;

                        // Discount percentage relative to the normal price. Normal 100 with price
                        // 80 gives (100 - 80) × 100 / 100 = 20. A price at or above normal gives
                        // 0.
                        if (Convert.ToDecimal(txtPrecio) < Convert.ToDecimal(txtPrecioNormal))
                        {
                            decPorDecto = ((Convert.ToDecimal(txtPrecioNormal) - Convert.ToDecimal(txtPrecio)) * 100) / Convert.ToDecimal(txtPrecioNormal);
                            if (decPorDecto < 0)
                            {
                                decPorDecto = 0;
                            }
                        }
                        else
                        {
                            decPorDecto = 0;
                        }

                        #region "Guardando en BD"
                        // Each row starts with IMPORTE_VEN 0, ESTATUS 0 and client PUBLIC. That
                        // zero marks it as unfinished until the final UPDATE and makes it a target
                        // of the cleanup DELETE.
                        txtSQL = "INSERT INTO tblVentaEnEspera (NUM_CAJ, CAN_ART, COD1_ART, DES_ART, PRE_IVA, PRE_ART, COD_UND, IMP2_ART, VEN_CAJ, COD_ALM, POR_DES, IMPORTE, ESTATUS, USU_CAN, IMP1_ART, DECTO_ADI, COD_CLI, CAJA_FOLIO, FECHA_VEN, IMPORTE_VEN, MOSTRADOR, TIPOVENTA, IMPTO_IMP, NUM_CELULAR, UBICACION, MAIL_AFILIA, PRECIO_PTOS, CAJA_ORIGEN) values (" + txtNumeroCaja + ", " + txtCantidad + ", '" + txtCodigoArt + "', '" + txtDescripcion + "', " + txtPrecio + ", " + txtPrecioArt + ", '" + txtUnidad + "', " + txtImpuesto1 + ", '" + txtVendedor + "', '" + txtAlmacen + "', " + decPorDecto + ", " + decImporte + ", 0, '', " + txtImpuesto2 + ", 0, 'PUBLIC', '" + txtCajaFolio + "', '" + txtFecha + "', 0, -1, 0, " + txtISAN + ", '', '', '', 0, 0);";
                        bolRespuesta = BD.ejecuta(txtSQL);
                        if (!bolRespuesta)
                        {
                            // The database error text becomes the reply message and also stops the
                            // loop.
                            txtMensaje = BD.mensaje;
                        }
                        #endregion


                    }
                }
            }
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
            bolRespuesta = false;
        }
        finally
        {

            // Totals are written only when no article failed and no exception occurred.
            if (txtMensaje.Length == 0)
            {
                // Counts the rows of this folio and day. When none exist, nothing is updated and
                // no success message is set.
                txtSQL = "SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO= '" + txtCajaFolio + "' AND FECHA_VEN='" + txtFecha + "'";
                if (BD.stringValor(txtSQL) != "0")
                {
                    // Worked example: rows of 37.5 and 20 give 57.5, which is written on both
                    // rows. The non-zero total is what later protects them from the cleanup
                    // DELETE.
                    txtSQL = "UPDATE tblVentaEnEspera SET IMPORTE_VEN = " + Math.Round(ImporteVen, 2) + " WHERE CAJA_FOLIO= '" + txtCajaFolio + "' AND FECHA_VEN='" + txtFecha + "';";
                    bolRespuesta = BD.ejecuta(txtSQL);
                    if (!bolRespuesta)
                    {
                        txtMensaje = BD.mensaje;
                    }
                    else
                    {
                        txtMensaje = "Venta guardada.";
                    }
                }
            }
            // Runs when any step failed after at least one Articulo was read. It removes this
            // folio's rows from today that still have IMPORTE_VEN 0. The values are passed as
            // parameters @p0 and @p1 rather than concatenated.
            if (!bolRespuesta && txtFecha.Length > 0)
            {
                //Sin la venta completa no quedan sus renglones
                BD.ejecuta("DELETE FROM tblVentaEnEspera WHERE CAJA_FOLIO = @p0 AND FECHA_VEN = @p1 AND IMPORTE_VEN = 0", txtFolioVenta, txtFecha);
            }
            xDocument.LoadXml("<DATOS></DATOS>");
            XmlElement elementCodigoMsn = xDocument.CreateElement("Respuesta");
            // Codigo "0" means saved and "1" means failed. Mensaje carries either "Venta
            // guardada." or the error.
            elementCodigoMsn.SetAttribute("Codigo", bolRespuesta ? "0" : "1");
            elementCodigoMsn.SetAttribute("Mensaje", txtMensaje);
            xDocument.DocumentElement.AppendChild(elementCodigoMsn);

        }

        #endregion
        return xDocument.InnerXml;
    }
    /// <summary>
    /// Genera la nota de venta y su pago en el servicio de ventas.
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    public string GuardaNotaDeVenta(string xml)
    {
        // Forwards the whole XML to the remote GeneraNotaVenta, together with the database type
        // and connection string from configuration. On success it continues with PagoNotaDeVenta,
        // using the returned text as the folio, so the caller receives the payment reply. On
        // failure it returns a Respuesta with Codigo "1".
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-MX", false);
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("es-MX", false);
        XmlDocument xmlTmp = new XmlDocument();
        XmlDocument xmlEntrada = new XmlDocument();

        string txtMensaje = "";
        string txtTipoBD = "";
        string txtConexion = "";
        bool bolOk = false;
        // A default client is created first so that ws is never null in the finally block, even
        // when no url is configured and the client below is not built.
        NotaDeVenta.ServiceClient ws = new NotaDeVenta.ServiceClient();

        BasicHttpBinding binding = new BasicHttpBinding();
        // Raises message and string limits to 1,000,000,000 bytes, so large sale documents and
        // replies fit.
        binding.MaxReceivedMessageSize = 1000000000;
        binding.ReaderQuotas.MaxStringContentLength = 1000000000;
        string url = string.Empty;

        try
        {
            xmlEntrada.LoadXml(xml);

            // A missing url key makes ToString throw a NullReferenceException. It is caught below
            // and returned as the message.
            url = System.Configuration.ConfigurationSettings.AppSettings["url"].ToString();
            if (url.Length > 0)
            {
                EndpointAddress endPS = new EndpointAddress(url);
                ws = new ServiceClient(binding, endPS);
                // Each remote call may run up to 5 minutes before timing out.
                ws.InnerChannel.OperationTimeout = new TimeSpan(0, 5, 0);
                txtTipoBD = System.Configuration.ConfigurationSettings.AppSettings["DataBaseType"].ToString();
                // Only "MySQL" and "MSSQL" select a connection string. Any other value sends an
                // empty one.
                switch (txtTipoBD)
                {
                    case "MySQL":
                        txtConexion = System.Configuration.ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                        break;
                    case "MSSQL":
                        txtConexion = System.Configuration.ConfigurationSettings.AppSettings["connStringMSSQL"].ToString();
                        break;
                }

                // The remote return value is kept and later passed to PagoNotaDeVenta as folioNV.
                txtMensaje = ws.GeneraNotaVenta(xml, txtTipoBD, txtConexion);

                bolOk = true;
            }
            else
            {
                bolOk = false;
                txtMensaje = "Configura URL de ventas.";
            }


        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
            bolOk = false;
        }
        finally
        {
            // Abort closes the channel immediately on every path, without a graceful close.
            ws.Abort();
            if (bolOk)
            {
                // The response here is PagoNotaDeVenta's XML, which also carries the Folio
                // attribute.
                txtMensaje = PagoNotaDeVenta(xml, txtMensaje);
            }
            else
            {
                xmlTmp.LoadXml("<DATOS></DATOS>");
                XmlElement elementCodigoMsn = xmlTmp.CreateElement("Respuesta");
                // bolOk is always false in this branch, so Codigo is always "1".
                elementCodigoMsn.SetAttribute("Codigo", bolOk ? "0" : "1");
                elementCodigoMsn.SetAttribute("Mensaje", txtMensaje);
                xmlTmp.DocumentElement.AppendChild(elementCodigoMsn);
                txtMensaje = xmlTmp.InnerXml;
            }
        }



        return txtMensaje;
    }

    /// <summary>
    /// Sends the payment of a note to the remote GeneraPagoNotaDeVenta and answers with Respuesta
    /// Codigo, Mensaje and Folio. The XML load and the client setup come before the try block, so
    /// malformed xml or a missing url throws to the caller.
    /// </summary>
    public string PagoNotaDeVenta(string xml, string folioNV)
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-MX", false);
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("es-MX", false);
        XmlDocument xmlTmp = new XmlDocument();
        XmlDocument xmlEntrada = new XmlDocument();
        xmlEntrada.LoadXml(xml);
        string txtMensaje = "";
        string txtTipoBD = "";
        string txtConexion = "";
        bool bolOk = false;
        NotaDeVenta.ServiceClient ws = new NotaDeVenta.ServiceClient();

        BasicHttpBinding binding = new BasicHttpBinding();
        binding.MaxReceivedMessageSize = 1000000000;
        binding.ReaderQuotas.MaxStringContentLength = 1000000000;

        string url = System.Configuration.ConfigurationSettings.AppSettings["url"].ToString();
        EndpointAddress endPS = new EndpointAddress(url);
        ws = new ServiceClient(binding, endPS);
        ws.InnerChannel.OperationTimeout = new TimeSpan(0, 5, 0);

        try
        {
            txtTipoBD = System.Configuration.ConfigurationSettings.AppSettings["DataBaseType"].ToString();
            switch (txtTipoBD)
            {
                case "MySQL":
                    txtConexion = System.Configuration.ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                    break;
                case "MSSQL":
                    txtConexion = System.Configuration.ConfigurationSettings.AppSettings["connStringMSSQL"].ToString();
                    break;
            }



            // The return value is ignored. Success means only that the call did not throw.
            ws.GeneraPagoNotaDeVenta(xml, txtTipoBD, txtConexion, folioNV);
            bolOk = true;
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
            bolOk = false;
        }
        finally
        {
            ws.Abort();
            xmlTmp.LoadXml("<DATOS></DATOS>");
            XmlElement elementCodigoMsn = xmlTmp.CreateElement("Respuesta");
            elementCodigoMsn.SetAttribute("Codigo", bolOk ? "0" : "1");
            elementCodigoMsn.SetAttribute("Mensaje", txtMensaje);
            // Folio repeats folioNV even when the payment failed, so the caller can tell which
            // note the error belongs to.
            elementCodigoMsn.SetAttribute("Folio", folioNV);
            xmlTmp.DocumentElement.AppendChild(elementCodigoMsn);
        }
        return xmlTmp.InnerXml;
    }

    /// <summary>
    /// Asks the remote FolioReferencia for a reference folio. The reply carries it with Codigo "0",
    /// or an empty Folio with Codigo "1" and the error. As in PagoNotaDeVenta, the url and client
    /// are set up before the try block.
    /// </summary>
    public string GeneraFolioReferencia()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-MX", false);
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("es-MX", false);
        XmlDocument xmlTmp = new XmlDocument();
        string txtMensaje = "";
        string txtTipoBD = "";
        string txtConexion = "";
        string folio = "";
        bool bolOk = false;
        NotaDeVenta.ServiceClient ws = new NotaDeVenta.ServiceClient();
        BasicHttpBinding binding = new BasicHttpBinding();
        binding.MaxReceivedMessageSize = 1000000000;
        binding.ReaderQuotas.MaxStringContentLength = 1000000000;

        string url = System.Configuration.ConfigurationSettings.AppSettings["url"].ToString();
        EndpointAddress endPS = new EndpointAddress(url);
        ws = new ServiceClient(binding, endPS);
        ws.InnerChannel.OperationTimeout = new TimeSpan(0, 5, 0);

        try
        {
            txtTipoBD = System.Configuration.ConfigurationSettings.AppSettings["DataBaseType"].ToString();
            switch (txtTipoBD)
            {
                case "MySQL":
                    txtConexion = System.Configuration.ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                    break;
                case "MSSQL":
                    txtConexion = System.Configuration.ConfigurationSettings.AppSettings["connStringMSSQL"].ToString();
                    break;
            }



            folio = ws.FolioReferencia(txtTipoBD, txtConexion);
            bolOk = true;
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
            bolOk = false;
        }
        finally
        {
            ws.Abort();
            xmlTmp.LoadXml("<DATOS></DATOS>");
            XmlElement elementCodigoMsn = xmlTmp.CreateElement("Respuesta");
            elementCodigoMsn.SetAttribute("Codigo", bolOk ? "0" : "1");
            elementCodigoMsn.SetAttribute("Folio", folio);
            elementCodigoMsn.SetAttribute("Mensaje", txtMensaje);
            xmlTmp.DocumentElement.AppendChild(elementCodigoMsn);
        }
        return xmlTmp.InnerXml;
    }

    /// <summary>
    /// Codigo is inverted compared with other replies. "1" means the folio already has held-sale
    /// rows, and "0" means it is free. An exception also gives "0" with the error in Mensaje, so
    /// callers must check Mensaje as well.
    /// </summary>
    public string ValidaFolioEnEspera(string folio)
    {
        clsBaseDatos BD = new clsBaseDatos();
        XmlDocument xDocument = new XmlDocument();
        string txtSQL = "";
        string txtMensaje = "";
        bool bolOk = false;
        try
        {
            txtSQL = "SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO= '" + Texto(folio) + "';";
            if (BD.stringValor(txtSQL) != "0")
            {
                bolOk = true;
                txtMensaje = "Código ya utilizado.";
            }
            else
            {
                bolOk = false;
            }

        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
        }
        finally
        {

            xDocument.LoadXml("<DATOS></DATOS>");
            XmlElement elementCodigoMsn = xDocument.CreateElement("Respuesta");
            elementCodigoMsn.SetAttribute("Codigo", bolOk ? "1" : "0");
            elementCodigoMsn.SetAttribute("Mensaje", txtMensaje);
            xDocument.DocumentElement.AppendChild(elementCodigoMsn);

        }

        return xDocument.InnerXml;
    }

    public string ListaVendedores(int tipo)
    {
        clsBaseDatos BD = new clsBaseDatos();
        XmlDocument xDocument = new XmlDocument();
        string txtMensaje = "";
        string txtSQL = "";
        DataTable dt = new DataTable();
        try
        {
            // tipo is an int, so it is concatenated as a number. Only users with ESTATUS 0 and a
            // non-empty code are listed.
            txtSQL = "SELECT b.* FROM tblVendedores as a INNER JOIN tblUsuarios as b ON a.COD_USU = b.COD_USU WHERE b.ESTATUS = 0 AND a.COD_USU <> '' AND a.COD_TIP=" + tipo + ";";
            dt = BD.datatableBD(txtSQL);
        }
        catch (Exception ex)
        {
            txtMensaje = ex.Message;
        }
        finally
        {
            // The exception text, if any, goes into the msn attribute. One Usuario element follows
            // per row.
            xDocument.LoadXml("<DATOS><Mensaje msn=\"" + txtMensaje + "\"/></DATOS>");
            foreach (DataRow FILA in dt.Rows)
            {
                XmlElement elementCodigo = xDocument.CreateElement("Usuario");
                elementCodigo.SetAttribute("COD_USU", FILA["COD_USU"].ToString());
                // The password attribute is always written empty, so stored passwords never leave
                // the service.
                elementCodigo.SetAttribute("PASS1_USU", "");
                elementCodigo.SetAttribute("NOM_USU", FILA["NOM_USU"].ToString());
                elementCodigo.SetAttribute("ESTATUS", FILA["ESTATUS"].ToString());
                elementCodigo.SetAttribute("TIP_USU", FILA["TIP_USU"].ToString());
                elementCodigo.SetAttribute("COM_USU", FILA["COM_USU"].ToString());
                elementCodigo.SetAttribute("MAX_DES", FILA["MAX_DES"].ToString());
                xDocument.DocumentElement.AppendChild(elementCodigo);
            }
        }
        return xDocument.InnerXml;
    }

    /// <summary>
    /// Returns the data of company 1. Codigo is "0" whenever the query ran, even if no row came
    /// back.
    /// </summary>
    public string Validar()
    {
        clsBaseDatos BD = new clsBaseDatos();
        XmlDocument xDocument = new XmlDocument();
        DataTable dt = new DataTable();
        string txtSQL = "";
        string txtMensaje = "";
        bool bolOk = false;
        try
        {
            txtSQL = "SELECT * FROM tblEmpresa WHERE COD_EMPRESA = 1;";
            dt = BD.datatableBD(txtSQL);
            bolOk = true;
        }
        catch(Exception ex)
        {
            txtMensaje = ex.Message;
        }
        finally
        {
            xDocument.LoadXml("<DATOS></DATOS>");
            XmlElement elementCodigo = xDocument.CreateElement("Respuesta");
            elementCodigo.SetAttribute("Codigo", bolOk ? "0" : "1");
            elementCodigo.SetAttribute("Mensaje", txtMensaje);
            // If several rows came back, the last row's values overwrite the attributes. With no
            // rows, only Codigo and Mensaje are written.
            foreach (DataRow dtr in dt.Rows)
            {
                elementCodigo.SetAttribute("Nombre", dtr["NOM_COM"].ToString());
                elementCodigo.SetAttribute("Domicilio", dtr["DIR1_EMP"].ToString());
                elementCodigo.SetAttribute("Colonia", dtr["COL_EMP"].ToString());
                elementCodigo.SetAttribute("Numero", dtr["EXT_EMP"].ToString());
                elementCodigo.SetAttribute("NumeroInt", dtr["INT_EMP"].ToString());
                elementCodigo.SetAttribute("CP", dtr["CP_EMP"].ToString());
                elementCodigo.SetAttribute("RFC", dtr["RFC1_EMP"].ToString());
            }
            xDocument.DocumentElement.AppendChild(elementCodigo);
        }
        return xDocument.InnerXml;
    }

    /// <summary>
    /// Returns an empty string when the service may be used, and otherwise the reason. Because
    /// fechaVigencia is cleared first, the first branch is taken on every call and ValidaServicio
    /// is consulted each time.
    /// </summary>
    private string Valida(string id)
    {
        string txtValida = "";
        fechaVigencia = "";
        try
        {
            if (fechaVigencia.Length == 0)
            {
                txtValida = ValidaServicio(id);
            }
            else
            {
                if (Convert.ToDateTime(fechaVigencia) < DateTime.Now)
                {
                    txtValida = ValidaServicio(id);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a failed remote call or an unparsable date, becomes the
            // returned reason and so blocks the save in GuardaNotaVentaEnEspera.
            txtValida = ex.Message;
        }
        return txtValida;
    }

    /// <summary>
    /// Sends &lt;DATOS&gt;&lt;Valida id=".." usuario=".."/&gt;&lt;/DATOS&gt; to the remote
    /// ValidaApp. The user comes from the first row of tblservicioselec. The reply's Valida Estatus
    /// and Vigencia are stored in the static fields. It returns an empty string only when Estatus
    /// is "1" and the end of the Vigencia day has not passed.
    /// </summary>
    private string ValidaServicio(string id)
    {
        clsBaseDatos BD = new clsBaseDatos();
        XmlDocument xmlTmp = new XmlDocument();
        DataTable dt = new DataTable();
        PSServicio.PSServiciosClient ws = new PSServicio.PSServiciosClient();

        string txtVenta = "";

        xmlTmp.LoadXml("<DATOS></DATOS>");
        dt = BD.datatableBD("SELECT PSE_USUARIO FROM tblservicioselec;");
        if (dt.Rows.Count > 0)
        {
            XmlElement elementCodigo = xmlTmp.CreateElement("Valida");
            elementCodigo.SetAttribute("id", id);
            elementCodigo.SetAttribute("usuario", dt.Rows[0]["PSE_USUARIO"].ToString());
            xmlTmp.DocumentElement.AppendChild(elementCodigo);

            // Abort runs only after ValidaApp returns. If the call throws, the exception goes up
            // to Valida without reaching it.
            string txtValida = ws.ValidaApp(xmlTmp.InnerXml);
            ws.Abort();
            if (txtValida.Length > 0)
            {
                System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                xml.LoadXml(txtValida);
                XmlTextReader xmlLectura = new XmlTextReader(new StringReader(xml.OuterXml));
                while (xmlLectura.Read())
                {
                    if ((xmlLectura.Name == "Valida") && (xmlLectura.NodeType == XmlNodeType.Element))
                    {
                        // These are static fields, so the values written here are visible to every
                        // request that runs after this one.
                        idAPP = "36";
                        estatus = xmlLectura.GetAttribute("Estatus");
                        fechaVigencia = xmlLectura.GetAttribute("Vigencia");
                    }
                }
            }
            // estatus is static. If the reply had no Valida element, the value left by an earlier
            // request decides here.
            if (estatus == "1")
            {
                // Adding 23:59:59 makes the Vigencia day count in full: a service valid until a
                // given date is accepted until the last second of that date. Convert.ToDateTime
                // uses the thread culture, which GuardaNotaVentaEnEspera sets to es-MX.
                if (!(Convert.ToDateTime(fechaVigencia + " 23:59:59") >= DateTime.Now))
                {
                    txtVenta = "Servicio no disponible.";
                }
            }
            else
            {
                txtVenta = " Servicio no asignado.";
            }
        }
        else
        {
            txtVenta = "No existe usuario definido.";
        }

        return txtVenta;
    }


    /// <summary>
    /// Builds the article catalog for synchronization. The ARTICULO element gives the FECHA cutoff
    /// and flags that count only when equal to "1". ARTAGRUPACION elements list groupings that
    /// restrict the result. Each article becomes an Articulos element holding its general data and
    /// related lists, and which lists appear depends on the flags.
    /// </summary>
    public string CatArticulos(string xml)
    {
        clsBaseDatos BD = new clsBaseDatos();

        string txtMensaje = "";
        XmlDocument xmlTmp = new XmlDocument();

        XmlDocument xmlDatos = new XmlDocument();
        DataTable dtArticulos = new DataTable();
        string txtFecha = "";
        string txtAgrupacion = "";
        string txtSQL = "";
        bool bolPro_art = false;
        bool bolPaquete = false;
        bool bolTpaquete = false;
        bool bolPrecioCat = false;
        bool bolUndBase = false;
        bool bolSegmentable = false;
        try
        {
            xmlDatos.LoadXml(xml);
            XmlTextReader xmlLectura = new XmlTextReader(new StringReader(xmlDatos.OuterXml));

            while (xmlLectura.Read())
            {
                if ((xmlLectura.Name == "ARTICULO") && (xmlLectura.NodeType == XmlNodeType.Element))
                {
                    txtFecha = Texto(xmlLectura.GetAttribute("FECHA"));
                    bolPro_art = Convierte(xmlLectura.GetAttribute("PRO_ART"));
                    bolPaquete = Convierte(xmlLectura.GetAttribute("PAQUETE"));
                    bolTpaquete = Convierte(xmlLectura.GetAttribute("TPAQUETE"));
                    bolPrecioCat = Convierte(xmlLectura.GetAttribute("PRECIOCAT"));
                    bolUndBase = Convierte(xmlLectura.GetAttribute("UNDBASE"));
                    bolSegmentable = Convierte(xmlLectura.GetAttribute("SEGMENTABLE"));
                }
                if ((xmlLectura.Name == "ARTAGRUPACION") && (xmlLectura.NodeType == XmlNodeType.Element))
                {
                    // Builds a list such as "3,7,". The trailing comma is cut off before the IN
                    // clause. A non-numeric code enters the list as NULL.
                    txtAgrupacion = txtAgrupacion + Numero(xmlLectura.GetAttribute("COD_AGR")) + ",";
                }
            }

            DataTable dtCodigos = new DataTable();
            // Without groupings, dtCodigos stays an empty table with no columns. The filters below
            // then remove nothing.
            if (txtAgrupacion.Length > 0)
            {
                dtCodigos = BD.datatableBD("SELECT DISTINCT(COD1_ART) FROM tblGpoArticulos WHERE COD_AGR IN (" + txtAgrupacion.Substring(0, (txtAgrupacion.Length - 1)) + ")  order by COD1_ART;");
            }
            //Artículos por fecha, con o sin agrupaciones: abajo quedan solo los de las agrupaciones
            {
                // TPAQUETE adds packages (ART_PAQ <> 0) regardless of their dates. SEGMENTABLE
                // drops the exclusion of COD_TIPO 2 and 3. The date test accepts an article
                // entered, last bought or changed on or after FECHA.
                if (!bolTpaquete)
                {
                    if (bolSegmentable)
                    {
                        txtSQL = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE FEC_ING >= '" + txtFecha + "' OR FEC_UCP >= '" + txtFecha + "' OR FEC_CAMBIO >= '" + txtFecha + "'";
                    }
                    else
                    {
                        txtSQL = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE COD_TIPO <> 2 AND COD_TIPO <> 3 AND (FEC_ING >= '" + txtFecha + "' OR FEC_UCP >= '" + txtFecha + "' OR FEC_CAMBIO >= '" + txtFecha + "')";
                    }
                }
                else
                {
                    if (bolSegmentable)
                    {
                        txtSQL = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE FEC_ING >= '" + txtFecha + "' OR FEC_UCP >= '" + txtFecha + "' OR FEC_CAMBIO >= '" + txtFecha + "' OR ART_PAQ <> 0 ";
                    }
                    else
                    {
                        txtSQL = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE COD_TIPO <> 2 AND COD_TIPO <> 3 AND (FEC_ING >= '" + txtFecha + "' OR FEC_UCP >= '" + txtFecha + "' OR FEC_CAMBIO >= '" + txtFecha + "' OR ART_PAQ <> 0) ";
                    }
                }
            }
            dtArticulos = BD.datatableBD(txtSQL);


            #region "Quitando articulos"
            // Removes every article whose code is not among the grouping codes. bolContinua keeps
            // its last value when dtCodigos has no rows, so with no groupings it stays false and
            // nothing is removed. Example: groupings {A, B} and articles {A, C}: A matches and is
            // kept, while C fails both comparisons and is removed.
            bool bolContinua = false;
            if (dtArticulos.Rows.Count > 0)
            {

                for (int cont = 0; cont < dtArticulos.Rows.Count; cont++)
                {
                    foreach (DataRow FILA in dtCodigos.Rows)
                    {
                        if (dtArticulos.Rows[cont]["COD1_ART"].ToString() == FILA["COD1_ART"].ToString())
                        {
                            bolContinua = false;
                            break;
                        }
                        else
                        {
                            bolContinua = true;
                        }
                    }
                    if (bolContinua)
                    {
                        // Stepping cont back after RemoveAt re-examines the row that has just
                        // moved into this index.
                        dtArticulos.Rows.RemoveAt(cont);
                        cont--;
                    }
                }

            }
            else
            {

                // When the date query found nothing, each grouping article is fetched on its own
                // and merged in. With no groupings, the result stays empty.
                foreach (DataRow FILA in dtCodigos.Rows)
                {
                    DataTable dtTmp = BD.datatableBD("select COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART from tblcatarticulos where COD1_ART = '" + FILA["COD1_ART"].ToString() + "';");
                    dtArticulos.Merge(dtTmp);
                }
            }
            #endregion
            #region "Quitando articulos"
            // Applies the same filter again to the table as it now stands. Rows merged from the
            // grouping list match a grouping code and stay.
            if (dtArticulos.Rows.Count > 0)
            {
                for (int cont = 0; cont < dtArticulos.Rows.Count; cont++)
                {
                    foreach (DataRow FILA in dtCodigos.Rows)
                    {
                        if (dtArticulos.Rows[cont]["COD1_ART"].ToString() == FILA["COD1_ART"].ToString())
                        {
                            bolContinua = false;
                            break;
                        }
                        else
                        {
                            bolContinua = true;
                        }
                    }
                    if (bolContinua)
                    {
                        dtArticulos.Rows.RemoveAt(cont);
                        cont--;
                    }

                }



            }
            else
            {
                foreach (DataRow FILA in dtCodigos.Rows)
                {
                    DataTable dtTmp = BD.datatableBD("select COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART from tblcatarticulos where COD1_ART = '" + FILA["COD1_ART"].ToString() + "';");
                    dtArticulos.Merge(dtTmp);
                }
            }
            #endregion



            // Mensaje is empty on success. Articles are appended after it, each as its own
            // Articulos element.
            xmlTmp.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");

            #region "Creando los nodos correspondientes a los artículos devueltos"

            foreach (DataRow FILA in dtArticulos.Rows)
            {

                XmlElement root = xmlTmp.CreateElement("Articulos");
                XmlElement elementCodigo = xmlTmp.CreateElement("Generales_de_Articulo");

                elementCodigo.SetAttribute("codigo", FILA["COD1_ART"].ToString());
                elementCodigo.SetAttribute("descripcion1", FILA["DES1_ART"].ToString());
                elementCodigo.SetAttribute("descripcion2", FILA["DES2_ART"].ToString());
                elementCodigo.SetAttribute("moneda_art", FILA["COD_MON"].ToString());
                elementCodigo.SetAttribute("margen_art", FILA["PTO_MAR"].ToString());
                elementCodigo.SetAttribute("impuesto1_art", FILA["COD_IMP"].ToString());
                elementCodigo.SetAttribute("impuesto2_art", FILA["IMP2_ART"].ToString());
                elementCodigo.SetAttribute("imagen_art", FILA["ARCHIVO"].ToString());
                elementCodigo.SetAttribute("es_paquete", FILA["ART_PAQ"].ToString());
                elementCodigo.SetAttribute("tipo_art", FILA["COD_TIPO"].ToString());
                elementCodigo.SetAttribute("es_servicio", FILA["ES_SERVICIO"].ToString());
                elementCodigo.SetAttribute("restringe_puntos", FILA["REST_PTOS"].ToString());
                elementCodigo.SetAttribute("venta_en_unidad_base", FILA["VTA_SOLOBASE"].ToString());
                elementCodigo.SetAttribute("empresa_art", FILA["COD_EMPRESA"].ToString());
                elementCodigo.SetAttribute("caduca", FILA["ART_CAD"].ToString());
                elementCodigo.SetAttribute("und_cfdi", FILA["UND_CFDI"].ToString());
                elementCodigo.SetAttribute("cve_cfdi", FILA["CVE_CFDI"].ToString());
                elementCodigo.SetAttribute("es_antibiotico", FILA["ES_ANTIBIOTICO"].ToString());
                elementCodigo.SetAttribute("fec_cambio", FILA["FEC_CAMBIO"].ToString());
                elementCodigo.SetAttribute("imgbit_art", FILA["IMGBIT_ART"].ToString());
                root.AppendChild(elementCodigo);

                // Alternate codes are included for every article, whatever the flags.
                DataTable dtCodExtra = BD.datatableBD("SELECT COD_ART, CODART_EXTRA, ORDEN_COD FROM tblCodArticuloExtra WHERE COD_ART = '" + FILA["COD1_ART"].ToString() + "' ");
                foreach (DataRow FILAEXTRA in dtCodExtra.Rows)
                {
                    XmlElement elementCodigoAux = xmlTmp.CreateElement("Codigo_alterno");
                    elementCodigoAux.SetAttribute("codigo_ppal", FILAEXTRA["COD_ART"].ToString());
                    elementCodigoAux.SetAttribute("codigo_alterno", FILAEXTRA["CODART_EXTRA"].ToString());
                    elementCodigoAux.SetAttribute("orden_codigo", FILAEXTRA["ORDEN_COD"].ToString());
                    root.AppendChild(elementCodigoAux);
                }

                DataTable dtGpoArti = BD.datatableBD("SELECT COD1_ART, COD_GPO, COD_AGR  FROM tblGpoArticulos WHERE COD1_ART= '" + FILA["COD1_ART"].ToString() + "' ");
                foreach (DataRow FILAEXTRA3 in dtGpoArti.Rows)
                {

                    string txtDesGpo = BD.stringValor("SELECT DES_GPO FROM tblAgrupacionArt WHERE COD_GPO ='" + FILAEXTRA3["COD_GPO"].ToString() + "'");

                    DataTable dtCatAgrupacionArt = BD.datatableBD("SELECT DES_AGR, BLOQ_CAMBIO, BLOQ_PCIO, META_VTA FROM tblCatAgrupacionArt WHERE COD_AGR ='" + FILAEXTRA3["COD_AGR"].ToString() + "'");
                    // A group entry is written only when the group has a description and its
                    // grouping exists in tblCatAgrupacionArt.
                    if (txtDesGpo.Length > 0 && dtCatAgrupacionArt.Rows.Count > 0)
                    {
                        XmlElement elementCodigoAux3 = xmlTmp.CreateElement("Grupo_Agrupacion_Articulo");
                        elementCodigoAux3.SetAttribute("articulo", FILAEXTRA3["COD1_ART"].ToString());
                        elementCodigoAux3.SetAttribute("codigo_grupo_art", FILAEXTRA3["COD_GPO"].ToString());
                        elementCodigoAux3.SetAttribute("des_grupo_art", txtDesGpo);
                        elementCodigoAux3.SetAttribute("codigo_agrupacion_art", FILAEXTRA3["COD_AGR"].ToString());
                        elementCodigoAux3.SetAttribute("desc_agrupacion", dtCatAgrupacionArt.Rows[0]["DES_AGR"].ToString());
                        elementCodigoAux3.SetAttribute("bloq_cambio", dtCatAgrupacionArt.Rows[0]["BLOQ_CAMBIO"].ToString());
                        elementCodigoAux3.SetAttribute("bloq_precio", dtCatAgrupacionArt.Rows[0]["BLOQ_PCIO"].ToString());
                        elementCodigoAux3.SetAttribute("meta_vta", dtCatAgrupacionArt.Rows[0]["META_VTA"].ToString());
                        root.AppendChild(elementCodigoAux3);
                    }
                }

                DataTable dtUndPre = new DataTable();
                // UNDBASE limits units to the base unit, the one with EQV_UND 1. Otherwise every
                // unit the article has in tblUndCosPreArt is listed.
                if (bolUndBase)
                {
                    dtUndPre = BD.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + FILA["COD1_ART"].ToString() + "' AND a.EQV_UND = 1");

                }
                else
                {
                    dtUndPre = BD.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + FILA["COD1_ART"].ToString() + "'");

                }
                foreach (DataRow FILAEXTRA4 in dtUndPre.Rows)
                {
                    XmlElement elementCodigoAux4 = xmlTmp.CreateElement("Unidades_Articulo");
                    elementCodigoAux4.SetAttribute("articulo", FILAEXTRA4["COD1_ART"].ToString());
                    elementCodigoAux4.SetAttribute("unidad_art", FILAEXTRA4["COD_UND"].ToString());
                    elementCodigoAux4.SetAttribute("equivalencia", FILAEXTRA4["EQV_UND"].ToString());
                    elementCodigoAux4.SetAttribute("pcio_puntos", FILAEXTRA4["PCIO_PUNTOS"].ToString());
                    elementCodigoAux4.SetAttribute("pesa_und", FILAEXTRA4["PESA_UND"].ToString());
                    // Without PRECIOCAT the three price fields are sent as "N" instead of values,
                    // while costs and barcode are still sent.
                    if (bolPrecioCat)
                    {
                        elementCodigoAux4.SetAttribute("precio_unidad", FILAEXTRA4["PRE_UND"].ToString());
                        elementCodigoAux4.SetAttribute("importe_exento", FILAEXTRA4["IMPTO_IMP"].ToString());
                        elementCodigoAux4.SetAttribute("precioimp_unidad", FILAEXTRA4["PRE_IVA"].ToString());
                    }
                    else
                    {
                        elementCodigoAux4.SetAttribute("precio_unidad", "N");
                        elementCodigoAux4.SetAttribute("importe_exento", "N");
                        elementCodigoAux4.SetAttribute("precioimp_unidad", "N");
                    }
                    elementCodigoAux4.SetAttribute("costo_promedio_art", FILAEXTRA4["COS_PRO"].ToString());
                    elementCodigoAux4.SetAttribute("costo_reposicion_art", FILAEXTRA4["COS_REP"].ToString());
                    elementCodigoAux4.SetAttribute("ultimo_costo_art", FILAEXTRA4["COS_UCO"].ToString());
                    elementCodigoAux4.SetAttribute("cod_barras", FILAEXTRA4["COD_BARRAS"].ToString());
                    root.AppendChild(elementCodigoAux4);
                }

                DataTable dtTipoAlm = BD.datatableBD("SELECT COD1_ART, COD_TIP FROM tblArtTiposAlmacen WHERE COD1_ART= '" + FILA["COD1_ART"].ToString() + "' ");
                foreach (DataRow FILAEXTRA5 in dtTipoAlm.Rows)
                {
                    XmlElement elementCodigoAux5 = xmlTmp.CreateElement("Tipos_Almacen");
                    elementCodigoAux5.SetAttribute("articulo", FILAEXTRA5["COD1_ART"].ToString());
                    elementCodigoAux5.SetAttribute("tipo_almacen", FILAEXTRA5["COD_TIP"].ToString());
                    root.AppendChild(elementCodigoAux5);
                }

                // Supplier rows are added only when PRO_ART is "1".
                if (bolPro_art)
                {
                    DataTable dtArtProv = BD.datatableBD("SELECT COD1_ART, COD_PROV, DIAS_ENTR, COS_PROV, COD_MON, DESCTO1, DESCTO2, DESCTO3, DESCTO4, DESCTO5, DESCTO6, ART_PROV, ES_PRINCIPAL FROM tblArtiProveedor WHERE COD1_ART= '" + FILA["COD1_ART"].ToString() + "' ");
                    foreach (DataRow FILAEXTRA7 in dtArtProv.Rows)
                    {
                        XmlElement elementCodigoAux7 = xmlTmp.CreateElement("Proveedores_por_Articulo");
                        elementCodigoAux7.SetAttribute("articulo", FILAEXTRA7["COD1_ART"].ToString());
                        elementCodigoAux7.SetAttribute("proveedor_art", FILAEXTRA7["COD_PROV"].ToString());
                        elementCodigoAux7.SetAttribute("dias_entrega", FILAEXTRA7["DIAS_ENTR"].ToString());
                        elementCodigoAux7.SetAttribute("costo_proveedor", FILAEXTRA7["COS_PROV"].ToString());
                        elementCodigoAux7.SetAttribute("moneda_pro", FILAEXTRA7["COD_MON"].ToString());
                        elementCodigoAux7.SetAttribute("descuento1_prov", FILAEXTRA7["DESCTO1"].ToString());
                        elementCodigoAux7.SetAttribute("descuento2_prov", FILAEXTRA7["DESCTO2"].ToString());
                        elementCodigoAux7.SetAttribute("descuento3_prov", FILAEXTRA7["DESCTO3"].ToString());
                        elementCodigoAux7.SetAttribute("descuento4_prov", FILAEXTRA7["DESCTO4"].ToString());
                        elementCodigoAux7.SetAttribute("descuento5_prov", FILAEXTRA7["DESCTO5"].ToString());
                        elementCodigoAux7.SetAttribute("descuento6_prov", FILAEXTRA7["DESCTO6"].ToString());
                        elementCodigoAux7.SetAttribute("art_prov", FILAEXTRA7["ART_PROV"].ToString());
                        elementCodigoAux7.SetAttribute("es_principal", FILAEXTRA7["ES_PRINCIPAL"].ToString());
                        root.AppendChild(elementCodigoAux7);
                    }
                }

                // A Paquetes element is always present. It stays empty unless PAQUETE is "1" and
                // the article has a header in tblEncPaquetes.
                XmlElement elementPaquete = xmlTmp.CreateElement("Paquetes");
                root.AppendChild(elementPaquete);

                if (bolPaquete)
                {
                    DataTable dtPaquetes = BD.datatableBD("SELECT COD1_PAQ, DES1_PAQ, COS_PAQ, COD_IMP, IMPTO_IMP, REC_BASE, ES_DEPEND, IMP2_PAQ, REC_MODIF, MIN_PREP, MIN_ALERTA FROM tblEncPaquetes WHERE COD1_PAQ= '" + FILA["COD1_ART"].ToString() + "' ");
                    foreach (DataRow FILAEXTRA8 in dtPaquetes.Rows)
                    {
                        XmlElement elementCodigoAux8 = xmlTmp.CreateElement("Generales_Paquete");
                        elementCodigoAux8.SetAttribute("articulo", FILAEXTRA8["COD1_PAQ"].ToString());
                        elementCodigoAux8.SetAttribute("descripcion_paq", FILAEXTRA8["DES1_PAQ"].ToString());
                        elementCodigoAux8.SetAttribute("costo_paq", FILAEXTRA8["COS_PAQ"].ToString());
                        elementCodigoAux8.SetAttribute("impuesto1_paq", FILAEXTRA8["COD_IMP"].ToString());
                        elementCodigoAux8.SetAttribute("impuesto2_paq", FILAEXTRA8["IMP2_PAQ"].ToString());
                        elementCodigoAux8.SetAttribute("imp_exento_paq", FILAEXTRA8["IMPTO_IMP"].ToString());
                        elementCodigoAux8.SetAttribute("receta_base", FILAEXTRA8["REC_BASE"].ToString());
                        elementCodigoAux8.SetAttribute("es_dependiente", FILAEXTRA8["ES_DEPEND"].ToString());
                        elementCodigoAux8.SetAttribute("rec_modifi", FILAEXTRA8["REC_MODIF"].ToString());
                        elementCodigoAux8.SetAttribute("MIN_PREP", FILAEXTRA8["MIN_PREP"].ToString());
                        elementCodigoAux8.SetAttribute("MIN_ALERTA", FILAEXTRA8["MIN_ALERTA"].ToString());
                        elementPaquete.AppendChild(elementCodigoAux8);

                        // Components and modifiers are appended under Paquetes as siblings of the
                        // package header, not nested inside it.
                        DataTable dtRenPaquetes = BD.datatableBD("SELECT COD1_PAQ, CAN_ART, COD1_ART, COD_UND, PRE_ART, MODIF_OPC, MODIF_INT, MODIF_LISTA FROM tblRenPaquetes WHERE COD1_PAQ = '" + FILA["COD1_ART"].ToString() + "'");
                        foreach (DataRow FILAEXTRA9 in dtRenPaquetes.Rows)
                        {
                            XmlElement elementCodigoAux9 = xmlTmp.CreateElement("Componentes_Paquete");
                            elementCodigoAux9.SetAttribute("paquete", FILAEXTRA9["COD1_PAQ"].ToString());
                            elementCodigoAux9.SetAttribute("cantidad", FILAEXTRA9["CAN_ART"].ToString());
                            elementCodigoAux9.SetAttribute("codigo_art", FILAEXTRA9["COD1_ART"].ToString());
                            elementCodigoAux9.SetAttribute("unidad", FILAEXTRA9["COD_UND"].ToString());
                            elementCodigoAux9.SetAttribute("precio", FILAEXTRA9["PRE_ART"].ToString());
                            elementCodigoAux9.SetAttribute("modifi_opc", FILAEXTRA9["MODIF_OPC"].ToString());
                            elementCodigoAux9.SetAttribute("modifi_int", FILAEXTRA9["MODIF_INT"].ToString());
                            elementCodigoAux9.SetAttribute("modifi_lista", FILAEXTRA9["MODIF_LISTA"].ToString());
                            elementPaquete.AppendChild(elementCodigoAux9);
                        }

                        DataTable dtModif = BD.datatableBD("SELECT COD_PAQ, COD_ART, TIPO_MOD, COSTO_ADI, LISTA, CANT_MAX, ORDEN_MOD FROM tblModificadores WHERE COD_PAQ = '" + FILA["COD1_ART"].ToString() + "'");
                        foreach (DataRow FILAEXTRA10 in dtModif.Rows)
                        {
                            XmlElement elementCodigoAux10 = xmlTmp.CreateElement("Modificadores");
                            elementPaquete.AppendChild(elementCodigoAux10);

                            // The package code is taken from the header row, which is the article
                            // code itself, rather than from the modifier row.
                            elementCodigoAux10.SetAttribute("codigo_paq", FILAEXTRA8["COD1_PAQ"].ToString());
                            elementCodigoAux10.SetAttribute("codigo_art", FILAEXTRA10["COD_ART"].ToString());
                            elementCodigoAux10.SetAttribute("tipo_modificador", FILAEXTRA10["TIPO_MOD"].ToString());
                            elementCodigoAux10.SetAttribute("costo_adicional", FILAEXTRA10["COSTO_ADI"].ToString());
                            elementCodigoAux10.SetAttribute("lista", FILAEXTRA10["LISTA"].ToString());
                            elementCodigoAux10.SetAttribute("cantidad_maxima", FILAEXTRA10["CANT_MAX"].ToString());
                            elementCodigoAux10.SetAttribute("orden_mod", FILAEXTRA10["ORDEN_MOD"].ToString());

                            // Interchangeable items and selectable lists are nested inside their
                            // modifier element, matched by package and article, or by list code.
                            DataTable dtInte = BD.datatableBD("SELECT COD_PAQ, COD_ART, COD_INT, COS_ADI, UND_INT FROM tblIntercambiables WHERE COD_PAQ = '" + FILAEXTRA10["COD_PAQ"].ToString() + "' AND COD_ART  = '" + FILAEXTRA10["COD_ART"].ToString() + "'");
                            foreach (DataRow FILAEXTRA11 in dtInte.Rows)
                            {
                                XmlElement elementCodigoAux11 = xmlTmp.CreateElement("Intercambiables");
                                elementCodigoAux10.AppendChild(elementCodigoAux11);

                                elementCodigoAux11.SetAttribute("codigo_paq", FILAEXTRA11["COD_PAQ"].ToString());
                                elementCodigoAux11.SetAttribute("codigo_art", FILAEXTRA11["COD_ART"].ToString());
                                elementCodigoAux11.SetAttribute("codigo_int", FILAEXTRA11["COD_INT"].ToString());
                                elementCodigoAux11.SetAttribute("codigo_adi", FILAEXTRA11["COS_ADI"].ToString());
                                elementCodigoAux11.SetAttribute("unidad_int", FILAEXTRA11["UND_INT"].ToString());
                            }

                            DataTable dtLisNomb = BD.datatableBD("SELECT COD_LISTA, COD_ART, CANT_ING, UND_ING FROM tblListasSeleccionables WHERE COD_LISTA = '" + FILAEXTRA10["LISTA"].ToString() + "'");
                            foreach (DataRow FILAEXTRA12 in dtLisNomb.Rows)
                            {
                                XmlElement elementCodigoAux12 = xmlTmp.CreateElement("listas_seleccionables");
                                elementCodigoAux10.AppendChild(elementCodigoAux12);

                                elementCodigoAux12.SetAttribute("codigo_lista", FILAEXTRA12["COD_LISTA"].ToString());
                                elementCodigoAux12.SetAttribute("codigo_arti", FILAEXTRA12["COD_ART"].ToString());
                                elementCodigoAux12.SetAttribute("cantidad_ing", FILAEXTRA12["CANT_ING"].ToString());
                                elementCodigoAux12.SetAttribute("unidad_ing", FILAEXTRA12["UND_ING"].ToString());
                            }

                            DataTable dtLisSelecNomb = BD.datatableBD("SELECT COD_LISTA, NOM_LISTA FROM tblListasSeleccNombre WHERE COD_LISTA = '" + FILAEXTRA10["LISTA"].ToString() + "'");
                            foreach (DataRow FILAEXTRA13 in dtLisSelecNomb.Rows)
                            {
                                XmlElement elementCodigoAux13 = xmlTmp.CreateElement("listas_seleccnombre");
                                elementCodigoAux10.AppendChild(elementCodigoAux13);

                                elementCodigoAux13.SetAttribute("codigo_lista", FILAEXTRA13["COD_LISTA"].ToString());
                                elementCodigoAux13.SetAttribute("nombre_lista", FILAEXTRA13["NOM_LISTA"].ToString());
                            }


                        }

                    }
                }

                // With SEGMENTABLE, all rows of tblSegmentables, with no article filter, are
                // appended under every article in the catalog.
                if (bolSegmentable)
                {
                    DataTable dtSegmento = BD.datatableBD("SELECT COD_ART, COD_UND, COD_SEG   FROM tblSegmentables");
                    foreach (DataRow FILAEXTRA14 in dtSegmento.Rows)
                    {
                        XmlElement elementCodigoAux14 = xmlTmp.CreateElement("Segmento");
                        elementCodigoAux14.SetAttribute("articulo", FILAEXTRA14["COD_ART"].ToString());
                        elementCodigoAux14.SetAttribute("unidad", FILAEXTRA14["COD_UND"].ToString());
                        elementCodigoAux14.SetAttribute("codigo_segmento", FILAEXTRA14["COD_SEG"].ToString());
                        root.AppendChild(elementCodigoAux14);
                    }

                }
                //Insertando el elemento a nivel secundario
                xmlTmp.DocumentElement.AppendChild(root);


                #endregion
            }

        }

        catch (Exception ex)
        {
            // Any exception discards everything built so far and returns only the error text in
            // Mensaje.
            xmlTmp = new XmlDocument();
            txtMensaje = ex.Message;
            xmlTmp.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");
        }

        return xmlTmp.InnerXml;
    }

    /// <summary>
    /// Builds the catalog sent to scales. It covers non-service articles of types other than 2 and
    /// 3 that were entered or last bought on or after FECHA. Short numeric article codes are sent
    /// as they are, and any long numeric alternate codes they have are registered with 8xxxx scale
    /// codes in tblRelArticuloBascula and emitted in a second section. Other articles get a
    /// five-digit 9xxxx alternate code as their scale code. There is no try block, so any database
    /// or parse error reaches the caller.
    /// </summary>
    public string CatalogoBascula(string xml)
    {
        clsBaseDatos BD = new clsBaseDatos();

        string txtMensaje = "";
        XmlDocument xmlTmp = new XmlDocument();

        XmlDocument xmlDatos = new XmlDocument();

        DataTable dtArticulos = new DataTable();
        // Queue of short-code articles whose registered scale codes are written in the second
        // section, after all direct entries.
        dtArticulos.Columns.Add("art", typeof(string));
        string txtFecha = "";
        string txtSQL = "";

        // One price calculator serves every unit of every article. Its properties are read right
        // after each DevuelvePrecio call.
        PS_ControlPrecios.DevuelvePrecios DP = new PS_ControlPrecios.DevuelvePrecios();

        xmlDatos.LoadXml(xml);
        XmlTextReader xmlLectura = new XmlTextReader(new StringReader(xmlDatos.OuterXml));

        while (xmlLectura.Read())
        {
            if ((xmlLectura.Name == "ARTICULO") && (xmlLectura.NodeType == XmlNodeType.Element))
            {
                txtFecha = Texto(xmlLectura.GetAttribute("FECHA"));
            }
        }

        //Sacando fechas directas

        txtSQL = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE ES_SERVICIO = 0 AND COD_TIPO <> 2 AND COD_TIPO <> 3 AND (FEC_ING >= '" + txtFecha + "' OR FEC_UCP >= '" + txtFecha + "');";

        DataTable dtFechas = BD.datatableBD(txtSQL);


        //Quitando códigos largos y generando códigos cortos

        xmlTmp.LoadXml("<DATOS><Mensaje>" + txtMensaje + "</Mensaje></DATOS>");

        long numero = 0;
        string codigobascula = "";
        foreach (DataRow dtr in dtFechas.Rows)
        {
            codigobascula = "";
            numero = 0;
            // A code shorter than six characters that parses as a number is used directly as the
            // scale code; "0045" gives 45. Codes such as "123456", or "AB12" that does not parse,
            // take the else branch.
            if (dtr["COD1_ART"].ToString().Length < 6 && long.TryParse(dtr["COD1_ART"].ToString(), out numero))
            {
                #region "Generando código temporal"


                txtSQL = "SELECT * FROM tblCodArticuloExtra WHERE COD_ART='" + dtr["COD1_ART"].ToString() + "'";
                DataTable dtExtra = BD.datatableBD(txtSQL);
                // Only articles that have alternate codes get 8xxxx registrations and a place in
                // the queue.
                if (dtExtra.Rows.Count > 0)
                {
                    //Primero devuelvo codigo base y registro en la tabla
                    int codBascula80 = devuelve8000();
                    // The article is queued once, whether or not any new relation row is inserted
                    // below.
                    dtArticulos.Rows.Add(new object[] { dtr["COD1_ART"].ToString() });

                    foreach (DataRow dtrExtra in dtExtra.Rows)
                    {
                        //Validando que sean numeros, si es asi se grega a la tabla de relación
                        long numero1 = 0;
                        // Only numeric alternates longer than six digits are tied to a scale code.
                        if (dtrExtra["CODART_EXTRA"].ToString().Length > 6 && long.TryParse(dtrExtra["CODART_EXTRA"].ToString(), out numero1))
                        {
                            txtSQL = "SELECT * FROM tblRelArticuloBascula WHERE  COD_ART='" + dtr["COD1_ART"].ToString() + "' AND CODART_EXTRA='" + dtrExtra["CODART_EXTRA"].ToString() + "';";
                            DataTable dtRelBascula = BD.datatableBD(txtSQL);
                            // An existing pair keeps its scale code. For new pairs, the counter
                            // advances only after a successful insert, so codes run 80005, 80006
                            // and so on within one article.
                            if (dtRelBascula.Rows.Count == 0)
                            {
                                txtSQL = "INSERT INTO tblRelArticuloBascula (COD_ART, CODART_EXTRA, COD_BASCULA) values ('" + dtr["COD1_ART"].ToString() + "','" + dtrExtra["CODART_EXTRA"].ToString() + "'," + codBascula80 + ");";
                                if (BD.ejecuta(txtSQL))
                                {
                                    codBascula80++;
                                }

                            }
                            // The last qualifying alternate becomes this article's EAN13 in the
                            // direct entry.
                            codigobascula = dtrExtra["CODART_EXTRA"].ToString();
                        }

                    }
                }
                #endregion

            }
            else
            {
                //Buscando codigo temporal
                string txtSQL1 = "";
                // Chooses the string-length function of the database dialect. For any other tipo
                // the query text stays empty.
                switch (clsBaseDatos.tipo)
                {
                    case "MySQL":

                        // Looks for a five-character alternate code starting with 9 that the
                        // article already has.
                        txtSQL1 = "SELECT * FROM tblCodArticuloExtra WHERE CODART_EXTRA like '9%' AND length(CODART_EXTRA) = 5 AND COD_ART = '" + dtr["COD1_ART"].ToString() + "';";

                        break;
                    case "MSSQL":
                        txtSQL1 = "SELECT * FROM tblCodArticuloExtra WHERE CODART_EXTRA like '9%' AND LEN(CODART_EXTRA) = 5 AND COD_ART = '" + dtr["COD1_ART"].ToString() + "';";
                        break;

                }

                DataTable dtcBascula = BD.datatableBD(txtSQL1);

                if (dtcBascula.Rows.Count > 0)
                {
                    // Drops rows whose code does not convert to an integer. The first remaining
                    // one is used; if none remains, a new code is created.
                    for (int cont = 0; cont < dtcBascula.Rows.Count; cont++)
                    {
                        try
                        {
                            numero = Convert.ToInt32(dtcBascula.Rows[cont]["CODART_EXTRA"].ToString());
                        }
                        catch
                        {
                            dtcBascula.Rows.RemoveAt(cont);
                            cont--;
                        }
                    }
                    if (dtcBascula.Rows.Count > 0)
                    {
                        numero = Convert.ToInt32(dtcBascula.Rows[0]["CODART_EXTRA"].ToString());
                    }
                    else
                    {
                        // agrega stores a new 9xxxx alternate code for the article and returns it.
                        numero = agrega(dtr["COD1_ART"].ToString());
                    }

                }
                else
                {
                    numero = agrega(dtr["COD1_ART"].ToString());
                }


                long codtmp1 = 0;
                // A numeric article code is re-rendered through long, so leading zeros disappear.
                // A code such as 1234567890123 becomes the EAN13, while a non-numeric code leaves
                // it empty.
                if (long.TryParse(dtr["COD1_ART"].ToString(), out codtmp1))
                {
                    codigobascula = codtmp1.ToString();
                }
                else
                {
                    codigobascula = "";
                }


            }

            XmlElement rootbascula = xmlTmp.CreateElement("Articulos");
            XmlElement elementbascula = xmlTmp.CreateElement("Generales_de_Articulo");

            // The scale code is either the short article code itself or the 9xxxx alternate chosen
            // above.
            elementbascula.SetAttribute("codigo", numero.ToString());
            elementbascula.SetAttribute("descripcion1", dtr["DES1_ART"].ToString());
            elementbascula.SetAttribute("descripcion2", dtr["DES2_ART"].ToString());
            long codbas11 = 0;
            // EAN13 is written only when it parses as a number. Otherwise it is empty.
            elementbascula.SetAttribute("EAN13", long.TryParse(codigobascula, out codbas11) ? codigobascula : "");

            rootbascula.AppendChild(elementbascula);


            #region "Unidades"
            DataTable dtUndb = BD.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + dtr["COD1_ART"].ToString() + "' AND a.EQV_UND = 1");
            DataTable dtUndBase = BD.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART = '" + dtr["COD1_ART"].ToString() + "' AND EQV_UND=1;");
            // Declared inside the loop, so every article's price calls start from the same value.
            // It is passed by ref and may be changed by the call.
            string txtVendedorBascula = "PUBLIC";
            foreach (DataRow dtRB in dtUndb.Rows)
            {
                // Direct entries get prices computed by DevuelvePrecio for the base unit. Queued
                // entries below use the stored PRE_UND and PRE_IVA columns instead.
                DP.DevuelvePrecio(clsBaseDatos.cxnBD, ref txtVendedorBascula, dtr["COD1_ART"].ToString(), 1, dtRB["COD_UND"].ToString(), 1, 0, false, true);
                XmlElement elementCodigoAux4 = xmlTmp.CreateElement("Unidades_Articulo");

                elementCodigoAux4.SetAttribute("unidad_art", dtRB["COD_UND"].ToString());
                elementCodigoAux4.SetAttribute("pesa_und", dtRB["PESA_UND"].ToString());
                elementCodigoAux4.SetAttribute("precio_unidad", DP.PrecioSinImpuestos.ToString());
                elementCodigoAux4.SetAttribute("precioimp_unidad", DP.PrecioConImpuestos.ToString());
                elementCodigoAux4.SetAttribute("cod_barras", dtRB["COD_BARRAS"].ToString());

                rootbascula.AppendChild(elementCodigoAux4);
            }
            #endregion

            #region "Precios por volumen"
            // Volume prices are read for the base unit and tagged with the same scale code as the
            // entry.
            string txtUndBas = BD.stringValor("SELECT COD_UND FROM tblUndCosPreArt WHERE COD1_ART = '" + dtr["COD1_ART"].ToString() + "' AND EQV_UND=1;");
            DataTable dtPrecVol = BD.datatableBD("SELECT COD1_ART, CAN_VOL, PRE_IVA FROM tblprecvolum WHERE COD1_ART= '" + dtr["COD1_ART"].ToString() + "' AND COD_UND='" + txtUndBas + "'");
            foreach (DataRow FILAA in dtPrecVol.Rows)
            {
                XmlElement elementCodigoB = xmlTmp.CreateElement("PreciosPorVolumen");

                elementCodigoB.SetAttribute("Code", numero.ToString());
                elementCodigoB.SetAttribute("Step", FILAA["CAN_VOL"].ToString());
                elementCodigoB.SetAttribute("Price", FILAA["PRE_IVA"].ToString());
                rootbascula.AppendChild(elementCodigoB);
            }
            #endregion

            //Insertando el elemento a nivel secundario
            xmlTmp.DocumentElement.AppendChild(rootbascula);

        }

        // Writes one Articulos entry per registered scale code of each queued article. COD_BASCULA
        // is the code and the long alternate is the EAN13, so one article can appear several times
        // under different codes.
        foreach (DataRow FILA in dtArticulos.Rows)
        {
            #region "ARTICULOS"

            txtSQL = "SELECT a.COD_ART, a.CODART_EXTRA, a.COD_BASCULA, DES1_ART, DES2_ART FROM tblrelarticulobascula as a INNER JOIN tblCatArticulos as b ON a.COD_ART = b.COD1_ART WHERE a.COD_ART = '" + FILA["art"].ToString() + "';";
            DataTable dt = BD.datatableBD(txtSQL);
            DataTable dtUnd = BD.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + FILA["art"].ToString() + "' AND a.EQV_UND = 1");
            foreach (DataRow dtr in dt.Rows)
            {
                XmlElement root = xmlTmp.CreateElement("Articulos");
                XmlElement elementCodigo = xmlTmp.CreateElement("Generales_de_Articulo");

                elementCodigo.SetAttribute("codigo", dtr["COD_BASCULA"].ToString());
                elementCodigo.SetAttribute("descripcion1", dtr["DES1_ART"].ToString());
                elementCodigo.SetAttribute("descripcion2", dtr["DES2_ART"].ToString());
                elementCodigo.SetAttribute("EAN13", dtr["CODART_EXTRA"].ToString());
                root.AppendChild(elementCodigo);


                #region "Unidades"
                foreach (DataRow dtRB in dtUnd.Rows)
                {
                    XmlElement elementCodigoAux4 = xmlTmp.CreateElement("Unidades_Articulo");

                    elementCodigoAux4.SetAttribute("unidad_art", dtRB["COD_UND"].ToString());
                    elementCodigoAux4.SetAttribute("pesa_und", dtRB["PESA_UND"].ToString());
                    elementCodigoAux4.SetAttribute("precio_unidad", dtRB["PRE_UND"].ToString());
                    elementCodigoAux4.SetAttribute("precioimp_unidad", dtRB["PRE_IVA"].ToString());
                    elementCodigoAux4.SetAttribute("cod_barras", dtRB["COD_BARRAS"].ToString());

                    root.AppendChild(elementCodigoAux4);
                }
                #endregion

                #region "Precios por volumen"
                // The base unit is looked up again for each scale code. Its volume prices are
                // repeated under every code of the same article.
                string txtUndBase = BD.stringValor("SELECT COD_UND FROM tblUndCosPreArt WHERE COD1_ART = '" + FILA["art"].ToString() + "' AND EQV_UND=1;");
                DataTable dtPrecVol = BD.datatableBD("SELECT COD1_ART, CAN_VOL, PRE_IVA FROM tblprecvolum WHERE COD1_ART= '" + FILA["art"].ToString() + "' AND COD_UND='" + txtUndBase + "'");
                foreach (DataRow FILAA in dtPrecVol.Rows)
                {
                    XmlElement elementCodigoB = xmlTmp.CreateElement("PreciosPorVolumen");

                    elementCodigoB.SetAttribute("Code", dtr["COD_BASCULA"].ToString());
                    elementCodigoB.SetAttribute("Step", FILAA["CAN_VOL"].ToString());
                    elementCodigoB.SetAttribute("Price", FILAA["PRE_IVA"].ToString());
                    root.AppendChild(elementCodigoB);
                }
                #endregion

                //Insertando el elemento a nivel secundario
                xmlTmp.DocumentElement.AppendChild(root);


            }
            #endregion
        }

        return xmlTmp.InnerXml;
    }

    /// <summary>
    /// Returns the next free 8xxxx scale code: the largest five-digit COD_BASCULA starting with 8,
    /// plus 1. Codes 80001 and 80007 give 80008, and an empty table gives 80001. The search covers
    /// every article, so codes are not reused across articles.
    /// </summary>
    private int devuelve8000()
    {
        clsBaseDatos BD = new clsBaseDatos();
        string txtSQL = "";
        int n8000 = 0;
        switch (clsBaseDatos.tipo)
        {
            case "MySQL":
                txtSQL = "SELECT COD_BASCULA FROM tblRelArticuloBascula WHERE length(COD_BASCULA) = 5 AND COD_BASCULA like '8%';";
                break;
            case "MSSQL":
                txtSQL = "SELECT COD_BASCULA FROM tblRelArticuloBascula WHERE LEN(COD_BASCULA) = 5 AND COD_BASCULA like '8%';";
                break;

        }
        // Rows whose code does not convert to an integer are removed inside the loop, with cont
        // stepped back each time.
        DataTable dtTMP = BD.datatableBD(txtSQL);
        for (int cont = 0; cont < dtTMP.Rows.Count; cont++)
        {
            try
            {
                n8000 = Convert.ToInt32(dtTMP.Rows[cont]["COD_BASCULA"].ToString());
                if (n8000 < 80001 && n8000 > 89999)
                {
                    dtTMP.Rows.RemoveAt(cont);
                    cont--;
                }

            }
            catch
            {
                dtTMP.Rows.RemoveAt(cont);
                cont--;
            }
        }

        if (dtTMP.Rows.Count > 0)
        {
            // Finds the largest remaining code, starting from the last value parsed in the
            // previous loop.
            foreach (DataRow dtr in dtTMP.Rows)
            {
                if (n8000 <= Convert.ToInt32(dtr["COD_BASCULA"].ToString()))
                {
                    n8000 = Convert.ToInt32(dtr["COD_BASCULA"].ToString());
                }
            }
            n8000++;
        }
        else
        {
            n8000 = 80001;
        }
        return n8000;
    }

    /// <summary>
    /// Creates a new five-digit 9xxxx alternate code for COD1_ART and returns it. The code is the
    /// largest existing one starting with 9, plus 1, or 90001 when none exists; 90003 and 90010
    /// give 90011. The result of the insert is not checked, so the number is returned even if the
    /// row was not stored.
    /// </summary>
    private int agrega(string COD1_ART)
    {
        clsBaseDatos BD = new clsBaseDatos();
        string txtSQL = "";
        int num9000 = 0;
        switch (clsBaseDatos.tipo)
        {
            case "MySQL":
                txtSQL = "SELECT CODART_EXTRA FROM tblCodArticuloExtra WHERE length(CODART_EXTRA) = 5 AND CODART_EXTRA like '9%';";
                break;
            case "MSSQL":
                txtSQL = "SELECT CODART_EXTRA FROM tblCodArticuloExtra WHERE LEN(CODART_EXTRA) = 5 AND CODART_EXTRA like '9%';";
                break;

        }

        // The search covers alternate codes of all articles, so a new code does not repeat one
        // held by another article.
        DataTable dtcBascula = BD.datatableBD(txtSQL);
        for (int cont = 0; cont < dtcBascula.Rows.Count; cont++)
        {
            try
            {
                num9000 = Convert.ToInt32(dtcBascula.Rows[cont]["CODART_EXTRA"].ToString());
                if (num9000 < 90001 && num9000 > 99999)
                {
                    dtcBascula.Rows.RemoveAt(cont);
                    cont--;
                }
            }
            catch
            {
                dtcBascula.Rows.RemoveAt(cont);
                cont--;
            }
        }
        if (dtcBascula.Rows.Count > 0)
        {
            foreach (DataRow dtRB in dtcBascula.Rows)
            {
                if (num9000 <= Convert.ToInt32(dtRB["CODART_EXTRA"].ToString()))
                {
                    num9000 = Convert.ToInt32(dtRB["CODART_EXTRA"].ToString());
                }
            }
            num9000++;
        }
        else
        {
            num9000 = 90001;
        }

        // Ordering descending puts the article's highest ORDEN_COD first. An article with orders 2
        // and 3 gets 4, and one with no alternates gets 2.
        txtSQL = "SELECT ORDEN_COD FROM  tblCodArticuloExtra WHERE COD_ART = '" + COD1_ART + "' order by ORDEN_COD desc";
        DataTable dt = BD.datatableBD(txtSQL);
        int ordenCod = 2;
        if (dt.Rows.Count > 0)
        {
            ordenCod = Convert.ToInt32(dt.Rows[0]["ORDEN_COD"].ToString());
            ordenCod++;
        }

        txtSQL = "INSERT INTO tblCodArticuloExtra (COD_ART, CODART_EXTRA, ORDEN_COD) values ('" + COD1_ART + "','" + num9000 + "'," + ordenCod + ");";
        BD.ejecuta(txtSQL);
        return num9000;
    }

    private bool Convierte(string dato)
    {
        // Only the exact text "1" is true. null, "true" and "01" are all false.
        if (dato == "1")
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Escapa un texto para colocarlo entre comillas simples en una sentencia SQL.
    /// </summary>
    private string Texto(string valor)
    {
        // null and "" are returned unchanged. Other values have each single quote doubled, so 12'A
        // becomes 12''A.
        if (string.IsNullOrEmpty(valor))
        {
            return valor;
        }
        string limpio = valor.Replace("'", "''");
        if (clsBaseDatos.tipo == "MySQL")
        {
            // MySQL also treats backslash as an escape inside quotes, so it is doubled there: a\b
            // becomes a\\b.
            limpio = limpio.Replace("\\", "\\\\");
        }
        return limpio;
    }

    /// <summary>
    /// Devuelve el valor si es numérico; de lo contrario NULL para la sentencia SQL.
    /// </summary>
    private string Numero(string valor)
    {
        decimal numero;
        // Accepts an optional leading sign and a decimal point, read with the invariant culture.
        // The original string is returned unchanged, so "-3.5" passes as is. "1,000", " 5", "1e3"
        // and null all become NULL.
        if (decimal.TryParse(valor, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out numero))
        {
            return valor;
        }
        return "NULL";
    }

    private string Base64Decode(string str)
    {
        // null, the empty string and a value made only of two double quotes all count as "no
        // password" and give "".
        if (str != "\"\"" && str != "" && str != null)
        {
            // FromBase64String throws on text that is not valid Base64. The bytes are then
            // decrypted and read as UTF-8.
            byte[] decbuff = System.Convert.FromBase64String(str);
            return System.Text.Encoding.UTF8.GetString(Decrypt(decbuff));
        }
        else
        {
            return "";
        }
    }


    private byte[] Decrypt(byte[] data)
    {
        // The passphrase is read from the claveCifrado application setting on every call.
        return Decrypt(data, System.Configuration.ConfigurationSettings.AppSettings["claveCifrado"]);
    }

    /// <summary>
    /// Reverses Encrypt, because both derive the key and the IV from the SHA-512 hash of the same
    /// ASCII passphrase. Any failure, such as a wrong passphrase making the padding check fail, is
    /// caught and yields null instead of an exception.
    /// </summary>
    private byte[] Decrypt(byte[] data, string claveCifrado)
    {
        byte[] result;

        // We hash the passphrase using SHA512
        SHA512Managed hashGen = new SHA512Managed();
        byte[] hash = null;
        CryptoStream encStream = null;

        // The IV will be kept here
        byte[] rgbIV = new byte[8];
        int i, j = 0;

        try
        {
            // Then we prepare the decryption
            TripleDES TDES = TripleDES.Create();

            // We obtain the hash of the passphrase
            hash = hashGen.ComputeHash((new ASCIIEncoding()).GetBytes(claveCifrado));
            // The hash object is cleared once its result has been copied into the hash array.
            hashGen.Clear();

            // We choose the first KeySize bits for the Key (24 bytes) and the immediately following bits for the IV
            byte[] bTDESKey = new byte[TDES.KeySize / 8];

            // Populate the Key
            for (i = 0; i < TDES.KeySize / 8; i++)
                bTDESKey[i] = hash[i];

            // Populate the IV
            for (j = 0; j < 8; j++)
                rgbIV[j] = hash[j + 1];

            // The IV is taken from hash bytes 1 to 8, which overlap the key bytes, so key and IV
            // are not independent. Encrypt must keep exactly this layout for stored values to stay
            // readable.
            TDES.Key = bTDESKey;
            TDES.IV = rgbIV;

            // Now, initialize the back Memory Stream and the Crypto Stream
            // Once that's done, we can decrypt the data
            MemoryStream backStream = new MemoryStream();
            // In write mode the ciphertext is pushed through the decryptor. FlushFinalBlock
            // handles the last block and removes its padding.
            encStream = new CryptoStream(backStream, TDES.CreateDecryptor(), CryptoStreamMode.Write);

            encStream.Write(data, 0, data.Length);

            // Making sure the last block gets decrypted
            encStream.FlushFinalBlock();
            encStream.Close();

            result = backStream.ToArray();
        }
        catch (Exception)
        {
            // Callers receive null here. Base64Decode passes that null on to UTF8.GetString.
            result = null;
        }

        return result;
    }

    private string Base64Encode(string str)
    {
        // Inverse of Base64Decode. If Encrypt returns null, ToBase64String throws.
        byte[] encbuff = Encrypt(str);
        return Convert.ToBase64String(encbuff);
    }

    private byte[] Encrypt(string data)
    {
        // The text is encoded as UTF-8, matching the UTF-8 decoding in Base64Decode.
        return Encrypt(System.Text.Encoding.UTF8.GetBytes(data),
                System.Configuration.ConfigurationSettings.AppSettings["claveCifrado"]);
    }

    private byte[] Encrypt(byte[] data, string claveCifrado)
    {
        byte[] result;

        // Hash the passphrase using SHA512
        SHA512Managed hashGen = new SHA512Managed();
        byte[] hash = null;
        CryptoStream encStream = null;

        // Here's where we'll put the IV
        byte[] rgbIV = new byte[8];


        int i, j = 0;

        try
        {

            // Prepare the encryption
            TripleDES TDES = TripleDES.Create();

            // ASCIIEncoding replaces non-ASCII characters of the passphrase with '?', so
            // passphrases differing only in such characters give the same key.
            hash = hashGen.ComputeHash((new ASCIIEncoding()).GetBytes(claveCifrado));
            hashGen.Clear();

            // We choose the first KeySize bits for the Key (24 bytes) and the immediately following bits for the IV
            byte[] bTDESKey = new byte[TDES.KeySize / 8];

            // Populate the Key
            for (i = 0; i < TDES.KeySize / 8; i++)
                bTDESKey[i] = hash[i];

            // Populate the IV
            for (j = 0; j < 8; j++)
                rgbIV[j] = hash[j + 1];

            TDES.Key = bTDESKey;
            TDES.IV = rgbIV;

            // Now, initialize the crypto stream with the newly created TripleDES Provider
            // Then, encrypt the data
            MemoryStream backStream = new MemoryStream();

            // Same key and IV layout as Decrypt. The output is the ciphertext with padding added
            // to the last block.
            encStream = new CryptoStream(backStream, TDES.CreateEncryptor(), CryptoStreamMode.Write);

            encStream.Write(data, 0, data.Length);

            // Make sure the last block gets encrypted
            encStream.FlushFinalBlock();
            encStream.Close();

            result = backStream.ToArray();

        }
        catch (Exception)
        {
            result = null;

        }
        return result;
    }
    #endregion


    //******************PRUEBAS
    public string GetData(int value)
    {
        return string.Format("You entered: {0}", value);
    }

    /// <summary>
    /// Appends "Suffix" to StringValue only when BoolValue is true, and returns the same object it
    /// received.
    /// </summary>
    public CompositeType GetDataUsingDataContract(CompositeType composite)
    {
        if (composite == null)
        {
            throw new ArgumentNullException("composite");
        }
        if (composite.BoolValue)
        {
            composite.StringValue += "Suffix";
        }
        return composite;
    }

    /// <summary>
    /// Static state written by ValidaServicio and shared by every request and thread. idAPP is set
    /// whenever a Valida element is read from the remote reply.
    /// </summary>
    internal static string idAPP = "";
    /// <summary>
    /// Cleared at the start of each Valida call and refilled from the remote reply's Vigencia.
    /// </summary>
    internal static string fechaVigencia = "";
    /// <summary>
    /// Remote Estatus. "1" allows the service while the Vigencia day lasts, and any other value
    /// reports it as not assigned.
    /// </summary>
    internal static string estatus = "";
}
