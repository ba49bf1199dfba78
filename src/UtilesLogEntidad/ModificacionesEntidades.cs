using System;
using System.Collections.Generic;

namespace UtilesLogEntidad
{
    /// <summary>
    /// Registro de auditoría de una operación sobre una entidad: qué entidad, qué clave, qué campos y sus valores.
    /// </summary>
    public class ModificacionesEntidades
    {
        public string Entidad { get; set; }
        public string Clave { get; set; }
        public string Metodo { get; set; }
        public string Programa { get; set; }
        public long? IdUsuario { get; set; }
        public DateTime Fecha { get; set; }
        public List<CampoModificado> Campos { get; set; } = new List<CampoModificado>();
    }

    public class CampoModificado
    {
        public string Nombre { get; set; }
        public object ValorAnterior { get; set; }
        public object ValorNuevo { get; set; }
    }
}
