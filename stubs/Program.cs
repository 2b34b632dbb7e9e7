// Stand-in host: serves the sales-note stand-in and the licence stand-in on 127.0.0.1 for the service and its tests.
// Usage: Stubs.exe [salesNotePort] [licencePort]   (defaults 8091 and 8092, as in src/Web.config)
using System;
using System.ServiceModel;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        string puertoNotas = args.Length > 0 ? args[0] : "8091";
        string puertoLicencias = args.Length > 1 ? args[1] : "8092";

        ServiceHost hostNotas = new ServiceHost(typeof(NotaDeVentaStandIn), new Uri("http://127.0.0.1:" + puertoNotas + "/NotaDeVenta"));
        hostNotas.AddServiceEndpoint(typeof(NotaDeVenta.IService), new BasicHttpBinding(), "");
        hostNotas.Description.Behaviors.Find<System.ServiceModel.Description.ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
        hostNotas.Open();

        ServiceHost hostLicencias = new ServiceHost(typeof(PSServiciosStandIn), new Uri("http://127.0.0.1:" + puertoLicencias + "/PSServicios"));
        hostLicencias.AddServiceEndpoint(typeof(PSServicio.IPSServicios), new BasicHttpBinding(), "");
        hostLicencias.Open();

        Console.WriteLine("Stand-ins listening on " + puertoNotas + " (sales notes) and " + puertoLicencias + " (licences).");
        Thread.Sleep(Timeout.Infinite);
    }
}
