/*
 * Holds one session together with its logged user actions and a map of companies keyed by long.
 */
using System.Collections.Generic;
using SevenDatos;

namespace SevenAuthComponente
{
    public class AccionesPorSesion
    {
        public Sesion Sesion { get; set; }

        public List<AccionesLogUsuario> Acciones { get; set; }

        public Dictionary<long, Empresa> Empresas { get; set; }
    }
}
