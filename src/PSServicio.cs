/*
 * Declares a WCF contract with one XML-in, XML-out operation. PSServiciosClient forwards it
 * through ClientBase's Channel, using the configured endpoint.
 */
using System.ServiceModel;

// Referencia al servicio que valida las aplicaciones contratadas.
namespace PSServicio
{
    [ServiceContract(ConfigurationName = "PSServicio.IPSServicios")]
    public interface IPSServicios
    {
        [OperationContract]
        string ValidaApp(string xml);
    }

    public class PSServiciosClient : ClientBase<IPSServicios>, IPSServicios
    {
        public PSServiciosClient()
        {
        }

        public string ValidaApp(string xml)
        {
            return Channel.ValidaApp(xml);
        }
    }
}
