/*
 * Declares a WCF contract for a remote sales-note service with three string-in, string-out
 * operations. ServiceClient forwards each call unchanged through ClientBase's Channel. The
 * parameterless constructor takes binding and address from the configured endpoint whose contract
 * is "NotaDeVenta.IService".
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

// Referencia al servicio de notas de venta (dirección en appSetting url).
namespace NotaDeVenta
{
    [ServiceContract(ConfigurationName = "NotaDeVenta.IService")]
    public interface IService
    {
        [OperationContract]
        string GeneraNotaVenta(string xml, string tipoBD, string conexion);

        [OperationContract]
        string GeneraPagoNotaDeVenta(string xml, string tipoBD, string conexion, string folioNV);

        [OperationContract]
        string FolioReferencia(string tipoBD, string conexion);
    }

    public class ServiceClient : ClientBase<IService>, IService
    {
        public ServiceClient()
        {
        }

        /// <summary>
        /// Lets a caller supply binding and address in code instead of configuration.
        /// </summary>
        public ServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public string GeneraNotaVenta(string xml, string tipoBD, string conexion)
        {
            return Channel.GeneraNotaVenta(xml, tipoBD, conexion);
        }

        public string GeneraPagoNotaDeVenta(string xml, string tipoBD, string conexion, string folioNV)
        {
            return Channel.GeneraPagoNotaDeVenta(xml, tipoBD, conexion, folioNV);
        }

        public string FolioReferencia(string tipoBD, string conexion)
        {
            return Channel.FolioReferencia(tipoBD, conexion);
        }
    }
}
