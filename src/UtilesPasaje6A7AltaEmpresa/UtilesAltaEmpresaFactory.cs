using System;
using System.IO;
using PSIGDatos;

namespace UtilesPasaje6A7AltaEmpresa
{
    /// <summary>
    /// Preparación de la base de datos de una empresa que pasa a trabajar en Seven.
    /// </summary>
    public interface IUtilesAltaEmpresa
    {
        /// <summary>
        /// Crea en la base de datos de la empresa las tablas que usa Seven, si no están.
        /// </summary>
        void ModificacionesBDEmpresa();
    }

    /// <summary>
    /// Da la preparación que corresponde al motor de la base de datos de la empresa.
    /// </summary>
    public static class UtilesAltaEmpresaFactory
    {
        public static IUtilesAltaEmpresa GetUtilesAltaEmpresa(string pMotor, PsigEntities pContexto)
        {
            if (pMotor == "SQLite")
            {
                return new UtilesAltaEmpresaSQLite(pContexto);
            }
            throw new NotSupportedException("Motor desconocido: " + pMotor);
        }
    }

    /// <summary>
    /// Preparación de una base de datos de empresa SQLite: corre PsigEmpresa.sql (embebido en la biblioteca).
    /// </summary>
    public class UtilesAltaEmpresaSQLite : IUtilesAltaEmpresa
    {
        private readonly PsigEntities mContexto;

        public UtilesAltaEmpresaSQLite(PsigEntities pContexto)
        {
            mContexto = pContexto;
        }

        public void ModificacionesBDEmpresa()
        {
            using (Stream vRecurso = typeof(PsigEntities).Assembly.GetManifestResourceStream("PSIGDatos.PsigEmpresa.sql"))
            using (StreamReader vLector = new StreamReader(vRecurso))
            {
                mContexto.Database.ExecuteSqlCommand(vLector.ReadToEnd());
            }
        }
    }
}
