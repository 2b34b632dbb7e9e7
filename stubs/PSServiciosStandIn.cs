// Stand-in for the licence service (PSServicio.IPSServicios): it grants nothing. ValidaApp answers a Valida
// element with Estatus 0 whatever it is sent, so the applications it guards stay unassigned.
public class PSServiciosStandIn : PSServicio.IPSServicios
{
    public string ValidaApp(string xml)
    {
        return "<DATOS><Valida Estatus=\"0\"/></DATOS>";
    }
}
