using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace UtilesGenerales
{
    public static class UtilesGral
    {
        /// <summary>
        /// Crea una instancia de la clase nombrada como "Espacio.Clase, Ensamblado".
        /// </summary>
        public static object CreateInstance(string pFullClassName)
        {
            Type vTipo = Type.GetType(pFullClassName.Trim(), true);
            return Activator.CreateInstance(vTipo);
        }

        public static bool ExistenErroresDeValidacion(List<Tuple<string, Exception>> pValidaciones)
        {
            return pValidaciones != null && pValidaciones.Count > 0;
        }

        public static string GetMensajeValidacion(List<Tuple<string, Exception>> pValidaciones)
        {
            return pValidaciones.Aggregate(String.Empty, (vAcumulado, vItem) => ConcatWithSeparator(vAcumulado, Environment.NewLine, vItem.Item1));
        }

        public static string ConcatWithSeparator(string pAcumulado, string pSeparador, string pItem)
        {
            return String.IsNullOrEmpty(pAcumulado) ? pItem : pAcumulado + pSeparador + pItem;
        }

        /// <summary>
        /// Devuelve la clase ("Espacio.Clase, Ensamblado") configurada para el manejador pNombreManejador en los AppSettings.
        /// </summary>
        public static string GetManejadorClass(string pNombreManejador)
        {
            string vClase = ConfigurationManager.AppSettings[pNombreManejador];
            if (String.IsNullOrEmpty(vClase))
                throw new ConfigurationErrorsException(String.Format(Constantes.GetDescripcion(227), pNombreManejador));
            return vClase;
        }

        /// <summary>
        /// Busca las clases no abstractas que implementan pInterfaz: en los ensamblados cargados y en los del directorio
        /// de la aplicación cuyo nombre contiene pFiltro.
        /// </summary>
        public static List<ClassInformation> GetImplementsOfInterface(string pFiltro, Type pInterfaz)
        {
            foreach (string vArchivo in Directory.GetFiles(AppContext.BaseDirectory, "*" + pFiltro + "*.dll"))
            {
                AssemblyName vNombre = AssemblyName.GetAssemblyName(vArchivo);
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), vNombre)))
                    Assembly.Load(vNombre);
            }
            var vLista = new List<ClassInformation>();
            foreach (Assembly vEnsamblado in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] vTipos;
                try
                {
                    vTipos = vEnsamblado.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    vTipos = ex.Types.Where(t => t != null).ToArray();
                }
                vLista.AddRange(vTipos.Where(t => t.IsClass && !t.IsAbstract && pInterfaz.IsAssignableFrom(t))
                    .Select(t => new ClassInformation { NombreClase = t.FullName, NombreEnsamblado = vEnsamblado.GetName().Name }));
            }
            return vLista;
        }

        public static string GetFullClassName(ClassInformation pClase)
        {
            return pClase.NombreClase + ", " + pClase.NombreEnsamblado;
        }

        /// <summary>
        /// Dirección IPv4 de esta máquina (la primera que no es de loopback; si no hay, la de loopback).
        /// </summary>
        public static string GetIPString()
        {
            IPAddress[] vDirecciones = Dns.GetHostAddresses(Dns.GetHostName()).Where(d => d.AddressFamily == AddressFamily.InterNetwork).ToArray();
            IPAddress vDireccion = vDirecciones.FirstOrDefault(d => !IPAddress.IsLoopback(d)) ?? IPAddress.Loopback;
            return vDireccion.ToString();
        }

        /// <summary>
        /// Fecha y hora actuales como texto "yyyyMMddHHmmssfff" (identificador de proceso).
        /// </summary>
        public static string GetFechaStringConFormato()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }
    }

    /// <summary>
    /// Una clase encontrada por GetImplementsOfInterface: su nombre completo y el de su ensamblado.
    /// </summary>
    public class ClassInformation
    {
        public string NombreClase { get; set; }
        public string NombreEnsamblado { get; set; }
    }
}
