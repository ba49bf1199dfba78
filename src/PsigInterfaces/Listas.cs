using System.Collections.Generic;

namespace PsigInterfaces
{
    /// <summary>
    /// Lista de comandos de una pantalla.
    /// </summary>
    public class ListaDefsCom
    {
        public List<DefsComItem> ListaDefscomItem { get; set; }

        public ListaDefsCom()
        {
            ListaDefscomItem = new List<DefsComItem>();
        }
    }

    /// <summary>
    /// Un comando de pantalla y la acción del sistema que ejecuta.
    /// </summary>
    public class DefsComItem
    {
        public long IdDefsCom { get; set; }
        public string Codigo { get; set; }
        public string EntidadBase { get; set; }
        public long IdAccionSistema { get; set; }
        public int AccionGeneral { get; set; }
        public int AccionLinea { get; set; }
        public int AccionMarca { get; set; }
        public int AccionToolBar { get; set; }
        public bool AccionPorDefecto { get; set; }
        public bool IconoEnLinea { get; set; }
        public string NombreAccionSistema { get; set; }
    }

    /// <summary>
    /// Lista de menús del PSIG.
    /// </summary>
    public class ListaPSIGMenu
    {
        public List<PSIGMenuItem> ListaPSIGMenuItem { get; set; }

        public ListaPSIGMenu()
        {
            ListaPSIGMenuItem = new List<PSIGMenuItem>();
        }
    }

    /// <summary>
    /// Un menú del PSIG; PsigAccion es la acción que abre, si abre alguna.
    /// </summary>
    public class PSIGMenuItem
    {
        public string TipoMenu { get; set; }
        public long IdMenu { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdMenuPadre { get; set; }
        public long Orden { get; set; }
        public string Data { get; set; }
        public string Descripcion { get; set; }
        public string PalabrasClaves { get; set; }
        public PSIGAccion PsigAccion { get; set; }
    }

    /// <summary>
    /// Acción del sistema que abre un menú del PSIG.
    /// </summary>
    public class PSIGAccion
    {
        public long IdAccion { get; set; }
    }

    /// <summary>
    /// Lista de recursos del PSIG.
    /// </summary>
    public class PSIGListaPSIGRecursos
    {
        public List<DatoRecurso> ListaPSIGRecursos { get; set; }

        public PSIGListaPSIGRecursos()
        {
            ListaPSIGRecursos = new List<DatoRecurso>();
        }
    }

    /// <summary>
    /// Un recurso del PSIG (archivo o texto).
    /// </summary>
    public class DatoRecurso
    {
        public long IdPsigRecurso { get; set; }
        public long IdEmpresa { get; set; }
        public string Tipo { get; set; }
        public string Recurso { get; set; }
        public string Descripcion { get; set; }
        public long LargoArchivo { get; set; }
        public byte[] Dato { get; set; }
    }

    /// <summary>
    /// Cola de procesos asincrónicos de un actualizador ("Estandar" o "ContAuto").
    /// </summary>
    public class ListaColaProcesoAsincronico
    {
        public string Actualizador { get; set; }
        public List<ColaProcesoAsincronico> ListaCola { get; set; }

        public ListaColaProcesoAsincronico()
        {
            ListaCola = new List<ColaProcesoAsincronico>();
        }
    }

    /// <summary>
    /// Una fila de la cola de procesos asincrónicos.
    /// </summary>
    public class ColaProcesoAsincronico
    {
        public int Fila { get; set; }
        public string Proceso { get; set; }
    }
}
