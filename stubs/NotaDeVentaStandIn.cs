// Stand-in for the sales-note service (NotaDeVenta.IService): records sales notes, their payments and reference
// folios in its own tables (stubs/notaventa.sql) of the database that its caller names. Only "MySQL" is served.
using System;
using System.Globalization;
using System.ServiceModel;
using System.Xml;
using MySql.Data.MySqlClient;

public class NotaDeVentaStandIn : NotaDeVenta.IService
{
    public string GeneraNotaVenta(string xml, string tipoBD, string conexion)
    {
        XmlDocument xmlEntrada = new XmlDocument();
        xmlEntrada.LoadXml(xml);
        using (MySqlConnection cxn = Conexion(tipoBD, conexion))
        {
            MySqlTransaction trn = cxn.BeginTransaction();
            MySqlCommand cmd = new MySqlCommand("INSERT INTO tblNotasVenta (FECHA, TOTAL) VALUES (NOW(), 0)", cxn, trn);
            cmd.ExecuteNonQuery();
            long folio = cmd.LastInsertedId;
            decimal total = 0;
            foreach (XmlElement articulo in xmlEntrada.GetElementsByTagName("Articulo"))
            {
                decimal cantidad = Decimal.Parse(articulo.GetAttribute("CAN_ART"), CultureInfo.InvariantCulture);
                decimal precio = Decimal.Parse(articulo.GetAttribute("PREC_ART"), CultureInfo.InvariantCulture);
                decimal importe = Math.Round(cantidad * precio, 2);
                total += importe;
                cmd = new MySqlCommand("INSERT INTO tblRenNotasVenta (FOLIO, COD1_ART, CAN_ART, PREC_ART, IMPORTE) VALUES (@folio, @articulo, @cantidad, @precio, @importe)", cxn, trn);
                cmd.Parameters.AddWithValue("@folio", folio);
                cmd.Parameters.AddWithValue("@articulo", articulo.GetAttribute("COD1_ART"));
                cmd.Parameters.AddWithValue("@cantidad", cantidad);
                cmd.Parameters.AddWithValue("@precio", precio);
                cmd.Parameters.AddWithValue("@importe", importe);
                cmd.ExecuteNonQuery();
            }
            cmd = new MySqlCommand("UPDATE tblNotasVenta SET TOTAL = @total WHERE FOLIO = @folio", cxn, trn);
            cmd.Parameters.AddWithValue("@total", total);
            cmd.Parameters.AddWithValue("@folio", folio);
            cmd.ExecuteNonQuery();
            trn.Commit();
            return folio.ToString();
        }
    }

    public string GeneraPagoNotaDeVenta(string xml, string tipoBD, string conexion, string folioNV)
    {
        XmlDocument xmlEntrada = new XmlDocument();
        xmlEntrada.LoadXml(xml);
        using (MySqlConnection cxn = Conexion(tipoBD, conexion))
        {
            MySqlCommand cmd = new MySqlCommand("SELECT COUNT(*) FROM tblNotasVenta WHERE FOLIO = @folio", cxn);
            cmd.Parameters.AddWithValue("@folio", folioNV);
            if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
            {
                throw new FaultException("No existe la nota de venta " + folioNV + ".");
            }
            foreach (XmlElement pago in xmlEntrada.GetElementsByTagName("Pago"))
            {
                cmd = new MySqlCommand("INSERT INTO tblPagosNotasVenta (FOLIO, IMPORTE) VALUES (@folio, @importe)", cxn);
                cmd.Parameters.AddWithValue("@folio", folioNV);
                cmd.Parameters.AddWithValue("@importe", Decimal.Parse(pago.GetAttribute("IMPORTE"), CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            return folioNV;
        }
    }

    public string FolioReferencia(string tipoBD, string conexion)
    {
        using (MySqlConnection cxn = Conexion(tipoBD, conexion))
        {
            MySqlCommand cmd = new MySqlCommand("INSERT INTO tblFoliosReferencia (FECHA) VALUES (NOW())", cxn);
            cmd.ExecuteNonQuery();
            return cmd.LastInsertedId.ToString();
        }
    }

    private MySqlConnection Conexion(string tipoBD, string conexion)
    {
        if (tipoBD != "MySQL")
        {
            throw new FaultException("Tipo de base de datos no atendido: " + tipoBD + ".");
        }
        MySqlConnection cxn = new MySqlConnection(conexion);
        cxn.Open();
        return cxn;
    }
}
