/*
 * Uses rows of the Semaforo table as locks. Inserting a row claims the lock, and a
 * PeltezoException with code 312 on insert means the row is already present. PuedoExplotar claims
 * a per-company row for a user, and BorrarSemaforoExplotacion later deletes it with retries.
 * PuedoTrabajarConSesion locks one shared row inside a transaction that it hands back to the
 * caller. Every save and lock statement goes through the pAssemblyLock argument cast to
 * IGestorMotor, so callers must pass an object that implements it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using GenericClases;
using PsigInterfaces;
using SevenDatos;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Excepciones;

namespace SevenAuthComponente
{
    public class ManejoSemaforo
    {
        /// <summary>
        /// Prefix of each per-company row code, followed by IdEmpresa: company 15 gives
        /// "Explotacion15".
        /// </summary>
        private const string mCodigo = "Explotacion";
        /// <summary>
        /// AppSettings key read by TiempoSemaforoMinutos.
        /// </summary>
        private const string mKeyTiempoSemaforo = "TiempoSemaforo";
        /// <summary>
        /// Code of the single shared row used by PuedoTrabajarConSesion.
        /// </summary>
        private const string CodigoCantSesionesActivas = "CantSesionesActivas";

        public static RetornoNegocio PuedoTrabajarConSesion(SevenAuthEntities pCtx, object pAssemblyLock, ref DbTransaction pDbTran)
        {
            UtilesConexion.OpenConnection(pCtx);
            Semaforo semaforoLock;
            try
            {
                // The insert only makes sure the shared row exists; the lock itself comes from
                // LockearSemaforoSesion.
                pCtx.Semaforo.Add(new Semaforo { Codigo = CodigoCantSesionesActivas, Fecha = DateTime.Now });
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
                return LockearSemaforoSesion(pCtx, pAssemblyLock, out semaforoLock, ref pDbTran);
            }
            catch (PeltezoException pe)
            {
                // Code 312 means the row could not be inserted, so the failed change is rolled
                // back and the existing row is locked anyway; any other failure, including a
                // failure of that second lock, becomes code 53.
                if (pe.Codigo == 312)
                {
                    try
                    {
                        UtilesConexion.RollBack(pCtx);
                        return LockearSemaforoSesion(pCtx, pAssemblyLock, out semaforoLock, ref pDbTran);
                    }
                    catch (Exception e)
                    {
                        throw new PeltezoException(Constantes.GetDescripcion(53), e, 53);
                    }
                }
                throw new PeltezoException(Constantes.GetDescripcion(53), pe, 53);
            }
        }

        /// <summary>
        /// Starts a transaction into pDbTran, binds the context to it and runs the lock statement
        /// on the CantSesionesActivas row. Nothing here commits, so ending the transaction is left
        /// to the caller that receives pDbTran.
        /// </summary>
        private static RetornoNegocio LockearSemaforoSesion(SevenAuthEntities pCtx, object pAssemblyLock, out Semaforo semaforoLock, ref DbTransaction pDbTran)
        {
            UtilesConexion.BeginTransaction(pCtx, ref pDbTran);
            pCtx.Database.UseTransaction(pDbTran);
            return ((IGestorMotor)pAssemblyLock).EjecutarSentenciaLock(pCtx, new string[] { "Codigo" }, new object[] { CodigoCantSesionesActivas }, out semaforoLock);
        }

        /// <summary>
        /// An empty string return means the lock was taken or is not needed; otherwise the text
        /// explains why the company cannot be worked on.
        /// </summary>
        public static string PuedoExplotar(Empresa pEmpresa, SevenAuthEntities pCtx, long pIdUsuario, object pAssemblyLock)
        {
            // Stays true only when this method opens the connection itself, so the finally block
            // closes just what it opened and leaves a caller's open connection alone.
            bool wDestruirContextoParaSemaforo = true;
            if (pEmpresa.TrabajaEnSeven)
            {
                PermisoAccionSistemaLog wPermisoAccion = pCtx.PermisoAccionSistemaLog.Where(pa => pa.IdEmpresa == pEmpresa.IdEmpresa).FirstOrDefault();
                PermisoDatoLog wPermisoDato = pCtx.PermisoDatoLog.Where(pd => pd.IdEmpresa == pEmpresa.IdEmpresa).FirstOrDefault();
                // The lock is only attempted when the company has no PermisoAccionSistemaLog and
                // no PermisoDatoLog rows; otherwise message 25 is returned.
                if (wPermisoAccion == null && wPermisoDato == null)
                {
                    if (pCtx.Database.Connection.State != System.Data.ConnectionState.Open)
                    {
                        try
                        {
                            pCtx.Database.Connection.Open();
                        }
                        catch (Exception e)
                        {
                            throw new ConnectionPeltezoException(Constantes.GetDescripcion(100), e, 100);
                        }
                    }
                    else
                    {
                        wDestruirContextoParaSemaforo = false;
                    }

                    string wCodigoSemaforoExplotacion = mCodigo + pEmpresa.IdEmpresa;
                    try
                    {
                        pCtx.Semaforo.Add(new Semaforo { IdEmpresa = pEmpresa.IdEmpresa, Codigo = wCodigoSemaforoExplotacion, IdUsuario = pIdUsuario, Fecha = DateTime.Now });
                        ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
                        return string.Empty;
                    }
                    catch (PeltezoException wExcepcionViolacionTablaUnica)
                    {
                        if (wExcepcionViolacionTablaUnica.Codigo == 312)
                        {
                            // The row already exists, so it is read back to report which user
                            // holds it.
                            Semaforo wSemaforoExplotacion = GetSemaforo(pCtx, wCodigoSemaforoExplotacion);
                            if (wSemaforoExplotacion.Usuario == null)
                            {
                                wSemaforoExplotacion.Usuario = pCtx.Usuario.Where(u => u.IdUsuario == wSemaforoExplotacion.IdUsuario).FirstOrDefault();
                            }
                            int wTiempoSemaforoMinutos = TiempoSemaforoMinutos();
                            // Compares the holder's date with now plus the configured minutes.
                            // With 30 minutes, a row dated 10:00 checked at 10:10 gives 10:00 <
                            // 10:40, so message 601 with the holder's name is returned; otherwise
                            // message 602 also includes the row's date.
                            if (wSemaforoExplotacion.Fecha < DateTime.Now.AddMinutes(wTiempoSemaforoMinutos))
                            {
                                return string.Format(Constantes.GetDescripcion(601), (wSemaforoExplotacion.Usuario.Nombre + " " + wSemaforoExplotacion.Usuario.Apellido));
                            }
                            else
                            {
                                return string.Format(Constantes.GetDescripcion(602), (wSemaforoExplotacion.Usuario.Nombre + " " + wSemaforoExplotacion.Usuario.Apellido), wSemaforoExplotacion.Fecha.Value.ToString("dd/MM/yyyy HH:mm"));
                            }
                        }
                        // Failures other than 312 are rethrown with the company description while
                        // keeping the original code.
                        throw new PeltezoException(string.Format(Constantes.GetDescripcion(603), pEmpresa.Descripcion), wExcepcionViolacionTablaUnica, wExcepcionViolacionTablaUnica.Codigo);
                    }
                    finally
                    {
                        if (wDestruirContextoParaSemaforo)
                        {
                            UtilesConexion.CloseConnection(pCtx);
                        }
                    }
                }
                return ConstantesEmpresa.GetDescripcion(25);
            }
            // Companies that do not work in Seven need no lock.
            return string.Empty;
        }

        /// <summary>
        /// Deletion runs only when both flags are set. If the caller already has an exception, a
        /// failed deletion is added to its Lista as code 604 and that exception is rethrown.
        /// Without one, the failure is only appended to pValidaciones.
        /// </summary>
        public static void BorrarSemaforoExplotacion(Empresa empresaLock, SevenAuthEntities pCtx, object pAssemblyLock,
            List<Tuple<string, Exception>> pValidaciones, bool pBorroSemaforo, PeltezoException pExcepcion, bool pTrabajaEnSeven, string pConnectionStringSistema)
        {
            if (pBorroSemaforo & pTrabajaEnSeven)
            {
                string wCodigoSemaforoExplotacion = mCodigo + empresaLock.IdEmpresa;
                Tuple<string, Exception> wTupla = BorrarSemaforo(pCtx, pAssemblyLock, wCodigoSemaforoExplotacion, pConnectionStringSistema);
                if (pExcepcion != null && wTupla != null)
                {
                    pExcepcion.Lista.Add(new PeltezoException(wTupla.Item1, wTupla.Item2, 604));
                    throw pExcepcion;
                }
                if (pExcepcion != null)
                {
                    throw pExcepcion;
                }
                if (wTupla != null)
                {
                    pValidaciones.Add(wTupla);
                }
            }
        }

        /// <summary>
        /// A missing or non-numeric setting makes Parse throw, and that is reported as code 600.
        /// </summary>
        private static int TiempoSemaforoMinutos()
        {
            try
            {
                return Int32.Parse(ConfigurationManager.AppSettings[mKeyTiempoSemaforo]);
            }
            catch (Exception e)
            {
                throw new PeltezoException(Constantes.GetDescripcion(600), e, 600);
            }
        }

        /// <summary>
        /// Returns the first row with that code, or null when none exists.
        /// </summary>
        private static Semaforo GetSemaforo(SevenAuthEntities pCtx, string pCodigo)
        {
            return pCtx.Semaforo.Where(s => s.Codigo == pCodigo).FirstOrDefault();
        }

        /// <summary>
        /// Removes the row and returns null on success. If no row matches, Remove gets null and
        /// fails like any other error. Each failure retries on a new context built from
        /// pConnectionStringSistema rather than pCtx. With attempts 0, 1 and 2 the counter reaches
        /// 3 after the third failure, which returns message 604 and the last exception.
        /// </summary>
        private static Tuple<string, Exception> BorrarSemaforo(SevenAuthEntities pCtx, object pAssemblyLock, string pCodigo, string pConnectionStringSistema, int pCantidadIntentos = 0)
        {
            try
            {
                Semaforo wSemaforo = GetSemaforo(pCtx, pCodigo);
                pCtx.Semaforo.Remove(wSemaforo);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
                return null;
            }
            catch (Exception e)
            {
                pCantidadIntentos++;
                if (pCantidadIntentos < 3)
                {
                    return BorrarSemaforo(SevenAuthEntities.GetSevenAuthEntities(pConnectionStringSistema), pAssemblyLock, pCodigo, pConnectionStringSistema, pCantidadIntentos);
                }
                return new Tuple<string, Exception>(string.Format(Constantes.GetDescripcion(604), pCodigo), e);
            }
        }
    }
}
