/*
 * Declares a WCF service contract where every operation returns a single string and takes only
 * string parameters, one int, or nothing, so callers get results as text they must interpret
 * themselves. It also defines a small data contract type holding a boolean and a string.
 */
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Drawing.Imaging;

/// <summary>
/// WCF exposes this interface as a service, and only members marked OperationContract become
/// callable operations.
/// </summary>
[ServiceContract]
public interface IService
{
    [OperationContract]
    string Login(string usuario, string password, string tipoVendedor);

    [OperationContract]
    string Articulo(string articulo, string almacen);

    [OperationContract]
    string Cajas();

    [OperationContract]
    string CajasEntrar(string idCaja);

    [OperationContract]
    string CajasCerrar(string idCaja);

    [OperationContract]
    string GuardaNotaVentaEnEspera(string xml);

    [OperationContract]
    string GuardaNotaDeVenta(string xml);

    [OperationContract]
    string PagoNotaDeVenta(string xml, string folioNV);

    [OperationContract]
    string ValidaFolioEnEspera(string folio);

    [OperationContract]
    string Almacenes();

    [OperationContract]
    string ValidaCajas(string codigo);

    [OperationContract]
    string ListaVendedores(int tipo);

    [OperationContract]
    string Validar();

    [OperationContract]
    string GeneraFolioReferencia();

    [OperationContract]
    string CatArticulos(string xml);

    [OperationContract]
    string CatalogoBascula(string xml);
}

/// <summary>
/// Data contract serialization includes only the properties marked DataMember, so any new property
/// needs that attribute to reach the wire.
/// </summary>
[DataContract]
public class CompositeType
{
    [DataMember]
    public bool BoolValue { get; set; }

    [DataMember]
    public string StringValue { get; set; }
}
