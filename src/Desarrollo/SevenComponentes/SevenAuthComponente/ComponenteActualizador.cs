/*
 * Reads and writes Actualizador records and their links to companies (ActualizadorXEmpresa) and
 * server assignments (EmpresaActualizador) through the Entity Framework context mContexto
 * inherited from EntidadesBase. The base class routes insert, update and delete requests into
 * DoInsert, DoUpdate and DoDelete. Update and delete follow one path: open the connection, begin a
 * transaction, make the context use it, lock the row by IdActualizador through mAssemblyLock, then
 * save and commit, or add a message to pValidaciones and skip the commit; the connection is closed
 * in every case. Read methods build queries or fetch single rows, and they wrap failures in
 * PsigException with code 204 for ArgumentNullException and 200 for anything else.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SevenDatos;
using GenericClases;
using PsigInterfaces;
using SevenUtilidades;
using System.Data;
using System.Data.Entity;
using System.Data.Common;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;
using System.Data.Entity.Core.Objects;
using SevenUtilidades.Constantes;

using Constantes = UtilesGenerales.Constantes;
using System.Data.Entity.Infrastructure;
using Errores = UtilesGenerales.Constantes.Errores;

#endregion

namespace SevenAuthComponente
{
    /// <summary>
    /// Write methods need LoadAssemblyLock to run before they use mAssemblyLock, because every save
    /// and row lock here goes through that object rather than straight through mContexto.
    /// </summary>
    public class ComponenteActualizador : EntidadesBase<Actualizador>, IDisposable
    {
        /// <summary>
        /// Set only by the constructors that take pEsPsig6; the constructor that takes only the
        /// connection string leaves it at the default false.
        /// </summary>
        private readonly bool mEsPsig6;

        /// <summary>
        ///     Inicializa la conexion
        /// </summary>
        /// <param name="pConnectionString"></param>
        /// <param name="pTracerFullClassName"></param>
        /// <param name="pFullClassNameLockMotor"></param>
        public ComponenteActualizador(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor, bool pEsPsig6)
            : base(pConnectionString, pFullClassNameLockMotor)
        {
            // The lock class name goes to the base constructor, and mAssemblyLock is built from it
            // later by LoadAssemblyLock.
            mEsPsig6 = pEsPsig6;
        }

        /// <summary>
        /// Uses the base constructor that takes no lock class name.
        /// </summary>
        public ComponenteActualizador(string pConnectionString, bool pEsPsig6)
            : base(pConnectionString)
        {
            mEsPsig6 = pEsPsig6;
        }

        /// <summary>
        /// mEsPsig6 keeps its default value of false with this constructor.
        /// </summary>
        public ComponenteActualizador(string pConnectionString)
            : base(pConnectionString)
        {
        }

        #region EntidadesBase<Actualizador>

        /// <summary>
        ///     Actualizador - Agrega Actualizador
        /// </summary>
        /// <param name="pObjeto">objeto de la clase actualizador</param>
        /// <param name="pValidaciones">lista con mensajes/excepciones</param>
        /// <param name="InsertActivacionSinLink">null</param>
        /// <returns></returns>
        protected override Actualizador DoInsert(Actualizador pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            // ActualizadorAgregar already turns its own non-PsigException failures into
            // PsigException, so the generic catch below only sees errors raised outside that
            // method's try.
            try
            {
                // A duplicate NombreClase does not throw: the message goes into pValidaciones and
                // the unsaved object comes back, so callers must check the list.
                return ActualizadorAgregar(pObjeto, pValidaciones);
            }
            catch (PsigException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure becomes a generic "error adding the record" PsigException with
                // code 200, and the original is kept as the inner exception.
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorAlAgregarElRegistro), e, 200);
            }
        }

        /// <summary>
        ///     Actualizador - Modifica Actualizador
        /// </summary>
        /// <param name="pObjeto">objeto de la clase actualizador</param>
        /// <param name="pContante">constante a evaluar</param>
        /// <param name="pValidaciones">lista con mensajes/excepciones</param>
        /// <param name="pDiccionario">log de entidades</param>
        /// <returns></returns>
        protected override Actualizador DoUpdate(Actualizador pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // The base class passes an operation constant, and "ModificarActualizador" is the only
            // one handled here.
            switch (pContante)
            {
                case "ModificarActualizador":
                    return ActualizadorModificar(pObjeto, pValidaciones, pDiccionario);
                default:
                    // Any other constant ends with NotSupportedException, which reaches the caller
                    // unwrapped.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        ///     Actualizador - Eliminar Actualizador
        /// </summary>
        /// <param name="pObjeto">objeto de la clase actualizador a eliminar</param>
        /// <param name="pValidaciones">lista con mensajes/excepciones</param>
        /// <returns></returns>
        protected override Actualizador DoDelete(Actualizador pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            // Stays null if the row lock fails, and that null is what the method then returns.
            DbTransaction transaction = null;
            Actualizador actualizadorEnMemoria = null;
            // The connection is opened by hand so the transaction started next and the EF commands
            // run on the same connection, and the finally block closes it again.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                // Must run before mAssemblyLock is used below.
                LoadAssemblyLock();
                // Ties the context's later commands, including the lock statement and SaveChanges,
                // to this transaction.
                mContexto.Database.UseTransaction(transaction);

                //en caso de que el objeto a eliminar implemente bloqueo disponible
                var retorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, new[] { "IdActualizador" }, new object[] { pObjeto.IdActualizador }, out Actualizador actualizadorEnContexto);
                // A code of 0 means the lock succeeded and actualizadorEnContexto holds the row as
                // read under the lock; any other code is reported through pValidaciones with
                // retorno's description and exception.
                if (retorno.Codigo == 0)
                {
                    // The link check below uses the caller's object and whatever
                    // ActualizadorXEmpresa and EmpresaActualizador data it carries, not the
                    // freshly locked row.
                    actualizadorEnMemoria = pObjeto;
                    //Busco si el actualizador está vinculado a alguna empresa
                    List<ActualizadorXEmpresa> actualizadorXEmpresas = actualizadorEnMemoria.ActualizadorXEmpresa.ToList();
                    // Collects every server assignment of every company link, so a single active
                    // assignment anywhere blocks the delete.
                    List<EmpresaActualizador> empresaActualizadors = new List<EmpresaActualizador>();
                    foreach (ActualizadorXEmpresa actualizadorXEmpresa in actualizadorXEmpresas)
                    {
                        empresaActualizadors.AddRange(actualizadorXEmpresa.EmpresaActualizador);
                    }

                    // The delete goes ahead when there are no assignments or none has EstadoLogico
                    // true. For example, two assignments marked false and false allow it, while
                    // false and true add errorActualizadorTieneEmpresas instead.
                    if (empresaActualizadors.Count == 0 || empresaActualizadors.Where(x => x.EstadoLogico).Count() == 0)
                    {
                        //funciona en todos los casos, si tiene pivote o no tiene
                        mContexto.Entry(actualizadorEnMemoria).State = System.Data.Entity.EntityState.Detached;
                        // From here on the locked instance is the one the context tracks and
                        // deletes.
                        mContexto.Actualizador.Attach(actualizadorEnContexto);

                        // Hands the tracked entity to the removal helper. Any PsigException raised
                        // there passes to the outer PsigException catch, which rolls back.
                        EliminarActualizador(mContexto, actualizadorEnContexto);
                        try
                        {
                            // A PsigException from the save is rethrown as "x was not deleted"
                            // with the text for description 436, keeping the original code.
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.Errores.xNoFueEliminadoEn1), ConstantesActualizador.GetDescripcion(436)), ex, ex.Codigo);
                        }
                        // Commit happens only on this path. When a validation message is added or
                        // the lock fails, the transaction is left uncommitted when the connection
                        // is closed in finally.
                        transaction.Commit();
                    }
                    else
                    {
                        // The actualizador is not removed; the caller finds out only through this
                        // message and the non-null return value.
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesActualizador.GetDescripcion(ConstantesActualizador.errorActualizadorTieneEmpresas), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                // Returns pObject when the lock succeeded, whether or not the delete went ahead,
                // and null when it failed.
                return actualizadorEnMemoria;
            }
            catch (PsigException ex)
            {
                // PsigException is passed on unchanged after rollback, so codes from the lock or
                // the save reach the caller as they were.
                transaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Maps the exception type to an error code. The checks run in order and a later
                // match overwrites an earlier one, so an ObjectDisposedException, which derives
                // from InvalidOperationException, ends up as exceptionInvalidOperation.
                int codigo = (int)UtilesGenerales.Constantes.Errores.errorGeneral;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    codigo = (int)Errores.exceptionOperationCancelled;
                }
                if (ex is ArgumentNullException)
                {
                    codigo = (int)Errores.exceptionArguementNull;
                }
                if (ex is NotSupportedException)
                {
                    codigo = (int)Errores.exceptionNotSupported;
                }
                if (ex is ObjectDisposedException)
                {
                    codigo = (int)Errores.exceptionObjectDisposed;
                }
                if (ex is InvalidOperationException)
                {
                    codigo = (int)Errores.exceptionInvalidOperation;
                }
                // The mapped code gives both the message and the PsigException code, and the
                // original error is kept as the inner exception.
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(codigo), ex, codigo);
            }
            finally
            {
                //cierro la conexion
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        ///     Actualizador - Eliminar lista de Actualizadores
        /// </summary>
        /// <param name="pListObjects">lista de Actualizadores a eliminar</param>
        /// <param name="pValidaciones">lista con mensajes/excepciones</param>
        /// <returns></returns>
        protected override List<Actualizador> DoDeleteList(List<Actualizador> pListObjects, List<Tuple<string, Exception>> pValidaciones)
        {
            // Deleting a list is not supported by this component.
            throw new NotSupportedException();
        }
        #endregion

        #region ActualizadorGet

        /// <summary>
        ///     Actualizador - Listar objetos
        /// </summary>
        /// <returns>IQueryable<Actualizador></returns>
        public IQueryable<Actualizador> ActualizadorGetAll()
        {
            // The returned query is not run here, so database errors show up when the caller
            // enumerates it, outside this try.
            try
            {
                // Unfiltered; the caller adds any filtering.
                IQueryable<Actualizador> actualizador = mContexto.Actualizador;
                return actualizador;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 200);
            }
        }

        /// <summary>
        ///     Verifica si existe la clase del actualizador en la base
        /// Actualizador
        /// </summary>
        /// <param name="pNombreClase">nombre de la clase del actualizador</param>
        /// <returns>true existe/false no existe</returns>
        public bool ActualizadorExiste(string pNombreClase)
        {
            try
            {
                // Both sides are trimmed, so "Clase " and "Clase" count as the same name; the
                // comparison runs in the database, so case rules come from the database collation.
                bool res = (mContexto.Actualizador.Where(u => u.NombreClase.Trim() == pNombreClase.Trim()).FirstOrDefault()) == null ? false : true;
                return res;
            }
            catch (ArgumentNullException ex)
            {
                // Description 352 is used for both cases; only the code tells them apart: 204 for
                // a null argument, 200 otherwise.
                throw new PsigException(Constantes.GetDescripcion(352), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }

        /// <summary>
        ///     Lista de los actualizadores disponibles para una empresa
        /// Actualizador
        /// </summary>
        /// <param name="pIdEmpresa">id de la empresa</param>
        /// <param name="verificoAsignacion">
        ///     Si es true, indica si los actualizadores están asignados, de ser false indica que los
        ///     actualizadores no están asignados
        /// </param>
        /// <returns>
        ///     Lista de Actualizadores disponibles, dpendiendo del flag verificoAsignacion
        /// </returns>
        public IQueryable<Actualizador> ActualizadoresDisponibles(long pIdEmpresa, bool verificoAsignacion)
        {
            try
            {
                // Runs at once (ToList) and collects the ids of actualizadores that have a server
                // assignment for this company and are not marked Concurrencia. Concurrent
                // actualizadores are never put in this list, so they stay available even when
                // assigned.
                List<long> listaIdsActualizadoresYaAsignados = mContexto.EmpresaActualizador
                    .Where(x => x.ActualizadorXEmpresa.IdEmpresa == pIdEmpresa && !x.ActualizadorXEmpresa.Actualizador.Concurrencia)
                    .Select(x => x.ActualizadorXEmpresa.IdActualizador)
                    .ToList();

                // With the flag set, the result only considers actualizadores already linked to
                // the company. For example, with links to 1, 2 and 3, an assignment for
                // non-concurrent 1 and one for concurrent 2, the list is [1] and the result is 2
                // and 3.
                if (verificoAsignacion)
                {
                    return mContexto.ActualizadorXEmpresa
                    .Where(x => !listaIdsActualizadoresYaAsignados.Contains(x.IdActualizador) && x.IdEmpresa == pIdEmpresa)
                    .Select(x => x.Actualizador);
                }
                else
                {
                    // With the flag cleared, every actualizador not in the list is returned,
                    // whether or not it is linked to the company; in the example above, everything
                    // except 1.
                    return mContexto.Actualizador
                   .Where(x => (!listaIdsActualizadoresYaAsignados.Contains(x.IdActualizador)));
                }

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 200);
            }
        }


        /// <summary>
        /// Lista de las empresas disponibles para un actualizador
        /// </summary>
        /// <param name="pIdActualizador">id del actualizador</param>
        /// <param name="verificoAsignacion">Si es true, indica si los actualizadores están asignados, de ser false indica que los
        /// actualizadores no están asignados</param>
        /// <returns></returns>
        public IQueryable<Empresa> EmpresasDisponibles(long pIdActualizador, bool verificoAsignacion)
        {
            try
            {

                // Same exclusion list as ActualizadoresDisponibles, built the other way round: the
                // companies where this actualizador has a non-concurrent server assignment.
                List<long> listaIdsEmpresasYaAsignadas = mContexto.EmpresaActualizador
                     .Where(x => x.ActualizadorXEmpresa.IdActualizador == pIdActualizador && !x.ActualizadorXEmpresa.Actualizador.Concurrencia)
                     .Select(x => x.ActualizadorXEmpresa.IdEmpresa)
                     .ToList();

                if (verificoAsignacion)
                {
                    // Keeps only companies linked to this actualizador, and drops company id 0 and
                    // the installation's generic company (Instalacion.IdEmpresaGenerica).
                    return mContexto.ActualizadorXEmpresa
                    .Where(x => !listaIdsEmpresasYaAsignadas.Contains(x.IdEmpresa) && x.IdEmpresa != 0 && x.Empresa.Instalacion.IdEmpresaGenerica != x.Empresa.IdEmpresa && x.IdActualizador == pIdActualizador)
                    .Select(x => x.Empresa);
                }
                else
                {
                    // Looks at all companies, not only linked ones, with the same exclusions for
                    // id 0 and the generic company.
                    return mContexto.Empresa
                   .Where(x => (!listaIdsEmpresasYaAsignadas.Contains(x.IdEmpresa) && x.IdEmpresa != 0 && x.Instalacion.IdEmpresaGenerica != x.IdEmpresa));
                }
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 200);
            }
        }

        public IQueryable<Empresa> EmpresasDisponibles(string pIP, bool verificoAsignacion)
        {
            try
            {
                long idServidor;
                try
                {
                    // If no server has this IP, FirstOrDefault gives null and reading the id
                    // throws. The inner catch turns that into errorInformacionDeSeguridad, but it
                    // is inside the outer try, so the outer catch for Exception wraps it again as
                    // errorRecuperarDatosCompletos with code 200.
                    idServidor = mContexto.ServidoresActualizadores
                        .Where(x => x.IP == pIP).FirstOrDefault().IdServidoresActualizadores;
                }
                catch (Exception ex)
                {

                    throw new PsigException(ConstantesServidoresActualizadores.GetDescripcion(ConstantesServidoresActualizadores.errorInformacionDeSeguridad), ex, 200);
                }


                if (verificoAsignacion)
                {
                    //Lista de Actualizadores ya asignados a empresas, tal cual lógica de Servidor Asincónico
                    List<long> listaIdsActualizadorNoConcurrenteIP = mContexto.EmpresaActualizador
                     .Where(x => x.IdServidoresActualizadores == idServidor && !x.ActualizadorXEmpresa.Actualizador.Concurrencia)
                     .Select(x => x.ActualizadorXEmpresa.IdActualizador)
                     .ToList();
                    // Returns each company that has at least one link to an actualizador outside
                    // that list, minus id 0 and the generic company; Distinct removes repeats when
                    // a company has several such links.
                    return mContexto.ActualizadorXEmpresa
                    .Where(x => !listaIdsActualizadorNoConcurrenteIP.Contains(x.IdActualizador) && x.Empresa.IdEmpresa != 0 && x.Empresa.Instalacion.IdEmpresaGenerica != x.Empresa.IdEmpresa)
                    .Select(x => x.Empresa).Distinct();
                }
                else
                {
                    //Lista de empresas que ya están enganchadas con un servidor, para el que la IP siento solicitante
                    List<long> listaIdsEmpresaNoConcurrenteIP = mContexto.EmpresaActualizador
                    .Where(x => x.IdServidoresActualizadores == idServidor && !x.ActualizadorXEmpresa.Actualizador.Concurrencia)
                    .Select(x => x.ActualizadorXEmpresa.IdEmpresa)
                    .ToList();

                    // Every company with no such assignment on this server, with the same
                    // exclusions for id 0 and the generic company.
                    return mContexto.Empresa
                   .Where(x => (!listaIdsEmpresaNoConcurrenteIP.Contains(x.IdEmpresa) && x.IdEmpresa != 0 && x.Instalacion.IdEmpresaGenerica != x.IdEmpresa));
                }
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 200);
            }
        }

        //Para el caso del Servidor Web que necesita listar los actualizadores estándar
        public IQueryable<Actualizador> ActualizadoresDisponibles(string pIP)
        {
            try
            {
                // Returns the full Actualizador set with no filter applied.
                IQueryable<Actualizador> listaIQActualizadores = mContexto.Actualizador;

                return listaIQActualizadores;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 200);
            }
        }

        /// <summary>
        /// Obtiene si el actualizador tiene que bajar o no
        /// Actualizador
        /// </summary>
        /// <param name="pIdEmpresaActualizador"></param>
        /// <returns></returns>
        public bool ActualizadorGetBajar(long pIdEmpresaActualizador)
        {
            try
            {
                // The id is the primary key of the assignment row, so at most one row is expected.
                EmpresaActualizador empresaActualizador = mContexto.EmpresaActualizador.Where(x => x.IdEmpresaActualizador == pIdEmpresaActualizador).FirstOrDefault();
                // True only when the row exists, is active (EstadoLogico) and has
                // NotificacionCambioEstado set; a missing row gives false, not an error.
                if (empresaActualizador != null && empresaActualizador.EstadoLogico && empresaActualizador.NotificacionCambioEstado)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosCompletos), ex, 200);
            }
        }

        /// <summary>
        ///     Actualizador - Obtener objeto Actualizador con ID
        /// </summary>
        /// <param name="pIdActualizador">Id del actualizador</param>
        /// <returns>objeto actualizador</returns>
        public Actualizador ActualizadorGet(long pIdActualizador)
        {
            try
            {
                // Returns null when no row has this id.
                return mContexto.Actualizador.Where(act => act.IdActualizador == pIdActualizador).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarRegistro), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarRegistro), ex, 200);
            }
        }

        /// <summary>
        /// Si el actualizador es un actualizador creado por el pasaje o es uno estandar.
        /// En este caso el ContAuto es el creado por el pasaje
        /// </summary>
        /// <param name="pAtualizador"></param>
        /// <returns></returns>
        public bool ActualizadorEstandar(Actualizador pAtualizador)
        {
            try
            {
                // Only the exact string "ActuGeneral.ContAuto, ActuGeneral" counts as
                // non-standard. Any other value, including a null NombreClase, falls to default
                // and gives true.
                switch (pAtualizador.NombreClase)
                {
                    case "ActuGeneral.ContAuto, ActuGeneral":
                        return false;
                    default:
                        return true;
                }

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarRegistro), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarRegistro), ex, 200);
            }
        }

        /// <summary>
        /// Obtiene el nombre de clase de un actualizador mediante el mismo nombre de la clase
        /// Actualizador
        /// </summary>
        /// <param name="pNombreClase">nombre de la clase</param>
        /// <returns>objeto actualizador</returns>
        public Actualizador ActualizadorGet(string pNombreClase)
        {
            try
            {
                // Exact match with no trimming, unlike ActualizadorExiste, so a name with extra
                // spaces can pass the existence check and still not be found here.
                return mContexto.Actualizador.Where(act => act.NombreClase == pNombreClase).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarRegistro), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarRegistro), ex, 200);
            }
        }

        /// <summary>
        ///     Actualizador - Obtener objeto ActualizadorXEmpresa
        /// </summary>
        /// <param name="pIdActualizador">id actualizador</param>
        /// <param name="pIdEmpresa">id de la empresa</param>
        /// <returns>ActualizadorXEmpresa</returns>
        public ActualizadorXEmpresa ActualizadorGetEmpresa(long pIdActualizador, long pIdEmpresa)
        {
            try
            {
                // Returns null when the actualizador is not linked to the company.
                return mContexto.ActualizadorXEmpresa.Where(aXe => aXe.IdActualizador == pIdActualizador && aXe.IdEmpresa == pIdEmpresa).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 200);
            }
        }

        /// <summary>
        ///     Actualizador - Obtiene lista de ActualizadorXEmpresa
        /// </summary>
        /// <param name="pIdActualizador">id del actualizador</param>
        /// <returns>objeto ActualizadorXEmpresa</returns>
        public IEnumerable<ActualizadorXEmpresa> ActualizadorGetEmpresas(long pIdActualizador)
        {
            try
            {
                // The query is deferred, so database errors appear when the caller enumerates it
                // and are not wrapped here.
                return mContexto.ActualizadorXEmpresa.Where(aXe => aXe.IdActualizador == pIdActualizador);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 200);
            }
        }

        /// <summary>
        /// Resolves the server by IP and returns the company link behind each of its assignments,
        /// in a list that is already built.
        /// </summary>
        public IEnumerable<ActualizadorXEmpresa> ActualizadorGetEmpresas(string pIP)
        {
            try
            {
                // If no server has this IP, FirstOrDefault gives null and the chained call throws
                // NullReferenceException, which the generic catch reports with code 200.
                List<EmpresaActualizador> empresaActualizador = mContexto.ServidoresActualizadores.Where(x => x.IP == pIP).FirstOrDefault().EmpresaActualizador.ToList();
                List<ActualizadorXEmpresa> listaActualizadorXEmpresa = new List<ActualizadorXEmpresa>();
                foreach (EmpresaActualizador item in empresaActualizador)
                {
                    // One entry per assignment, so a link assigned several times to this server
                    // shows up several times.
                    listaActualizadorXEmpresa.Add(item.ActualizadorXEmpresa);
                }
                return listaActualizadorXEmpresa;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 200);
            }
        }

        /// <summary>
        ///     Actualizador - Obtiene lista de ActualizadorXEmpresa por ID Empresa
        /// </summary>
        /// <param name="pIdEmpresa">id de la empresa</param>
        /// <returns>objeto ActualizadorXEmpresa</returns>
        public IEnumerable<ActualizadorXEmpresa> ActualizadorGetEmpresasIdEmpresa(long pIdEmpresa)
        {
            try
            {
                // Deferred like the other query-returning reads; an empty result means the company
                // has no actualizador links.
                return mContexto.ActualizadorXEmpresa.Where(empActu => empActu.IdEmpresa == pIdEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 200);
            }
        }

        /// <summary>
        ///     Actualizador - Obtiene lista de EmpresaActualizador 
        /// </summary>
        /// <param name="pEmpresaActualizador">objeto de EmpresaActualizador</param>
        /// <param name="pIP">IP de el actualizador</param>
        /// <returns>retorna objeto IEnumerable<EmpresaActualizador></returns>
        public IEnumerable<EmpresaActualizador> ActualizadorGetEmpresas(IEnumerable<EmpresaActualizador> pEmpresaActualizador, string pIP)
        {
            try
            {
                // Filters in memory with LINQ to Objects, so no database query is built. A null
                // pEmpresaActualizador makes Where throw ArgumentNullException right away (code
                // 204), while a null ServidoresActualizadores on an element only throws later,
                // during enumeration.
                return pEmpresaActualizador.Where(empActu => empActu.ServidoresActualizadores.IP == pIP);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Errores.errorRecuperarDatosID), ex, 200);
            }
        }

        /// <summary>
        /// Has no try/catch, so query errors reach the caller as raw EF exceptions instead of
        /// PsigException.
        /// </summary>
        public bool GetEstadoLogico(long pIdEmpresa, long pIdActualizador)
        {

            EmpresaActualizador empActu = mContexto.EmpresaActualizador.Where(ea => ea.ActualizadorXEmpresa.IdEmpresa == pIdEmpresa && ea.ActualizadorXEmpresa.Actualizador.IdActualizador == pIdActualizador).FirstOrDefault();
            // Returns NotificacionCambioEstado of the first matching assignment and ignores its
            // EstadoLogico; no matching row gives false.
            return empActu != null && empActu.NotificacionCambioEstado;
        }

        #endregion

        #region Metodos privados

        #region ActualizadorModificar

        /// <summary>
        ///     Actualizador - Operacion de la base que modifica actualizador haciendo log de modificación
        /// </summary>
        /// <param name="pActualizador">objeto actualizador</param>
        /// <param name="pValidaciones">lista con mensajes/excepciones</param>
        /// <param name="pDiccionario">log de entidades</param>
        /// <returns></returns>
        private Actualizador ActualizadorModificar(Actualizador pActualizador, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // Same connection and transaction setup as DoDelete, and closed in the same finally
            // block.
            DbTransaction transaction = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaction);

                //en caso de que el objeto a modificar implemente bloqueo disponible
                var retorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, new[] { "IdActualizador" }, new object[] { pActualizador.IdActualizador }, out Actualizador actualizadorEnContexto);
                if (retorno.Codigo == 0)
                {
                    // Attached so the values copied below are tracked as changes to the stored
                    // row.
                    mContexto.Actualizador.Attach(actualizadorEnContexto);
                    // Writes only when EqualsVersionFila reports a match between the stored row
                    // and the caller's object; otherwise errorCambioEstadoActualizador is added
                    // and nothing is saved or committed.
                    if (actualizadorEnContexto.EqualsVersionFila(pActualizador))
                    {
                        // The caller's object is raised by one before copying, so the stored row
                        // gets the next version (4 becomes 5) and the caller's object carries the
                        // new value afterwards.
                        pActualizador.VersionFila++;
                        // SetValues copies the matching scalar properties of pActualizador onto
                        // the tracked entity, so any property left unset on the incoming object
                        // overwrites the stored value too.
                        mContexto.Entry(actualizadorEnContexto).CurrentValues.SetValues(pActualizador);
                        // Records the change in pDiccionario with the label "Modificación Proceso
                        // Asincrónico"; this happens before the save, so the entry is there even
                        // if the save then fails.
                        CargarDatosEntidadADiccionario(actualizadorEnContexto, EntidadesBase<Actualizador>.Metodos.Update, pDiccionario, "Modificación Proceso Asincrónico", null);
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            // The message is taken from ConstantesActualizador for the code of the
                            // save error, and the code itself is kept.
                            throw new PsigException(ConstantesActualizador.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                        transaction.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesActualizador.GetDescripcion(ConstantesActualizador.errorCambioEstadoActualizador), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                // Returns the caller's object on every path that does not throw, so callers must
                // check pValidaciones to tell whether the change was written.
                return pActualizador;
            }
            catch (PsigException ex)
            {
                transaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                // The type-to-code mapping below matches DoDelete's, including the
                // later-match-wins order.
                transaction.Rollback();
                int codigo = (int)Constantes.Errores.errorGeneral;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    codigo = (int)Errores.exceptionOperationCancelled;
                }
                if (ex is ArgumentNullException)
                {
                    codigo = (int)Errores.exceptionArguementNull;
                }
                if (ex is NotSupportedException)
                {
                    codigo = (int)Errores.exceptionNotSupported;
                }
                if (ex is ObjectDisposedException)
                {
                    codigo = (int)Errores.exceptionObjectDisposed;
                }
                if (ex is InvalidOperationException)
                {
                    codigo = (int)Errores.exceptionInvalidOperation;
                }
                throw new PsigException(Constantes.GetDescripcion(codigo), ex, codigo);
            }
            finally
            {
                //cierro la conexion
                mContexto.Database.Connection.Close();
            }
        }

        #endregion

        /// <summary>
        /// Works on mContexto; the pContext parameter is not read in the body.
        /// </summary>
        private void EliminarActualizador(SevenAuthEntities pContext, Actualizador pActualizador)
        {
            try
            {
                // A PsigException from this save is reported as "x was not deleted", using
                // description 436 from Constantes.
                mAssemblyLock.SaveChanges(mContexto);
            }
            catch (PsigException ex)
            {
                throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.Errores.xNoFueEliminadoEn1), Constantes.GetDescripcion(436)), ex, ex.Codigo);
            }
            // Marks the entity as removed in the context. The caller's following SaveChanges sends
            // the delete, and its commit makes it final.
            mContexto.Actualizador.Remove(pActualizador);
        }

        #region ActualizadorAgregar

        /// <summary>
        ///      Actualizador - Operacion de la base para agregar actualizador
        /// </summary>
        /// <param name="pActualizador">Objeto Actualizador</param>
        /// <param name="pValidaciones">lista con mensajes/excepciones</param>
        /// <returns></returns>
        private Actualizador ActualizadorAgregar(Actualizador pActualizador, List<Tuple<string, Exception>> pValidaciones)
        {
            // Runs without an explicit transaction; the single SaveChanges is the only write.
            try
            {
                LoadAssemblyLock();
                // Checks for duplicates by trimmed NombreClase. A PsigException from that check
                // passes straight through the PsigException catch below.
                if (!ActualizadorExiste(pActualizador.NombreClase))
                {
                    // Add makes the caller's object the tracked instance, so after the save it
                    // carries the values the database generated.
                    mContexto.Actualizador.Add(pActualizador);
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // The save error is turned into a message from ConstantesActualizador with
                        // the same code.
                        throw new PsigException(ConstantesActualizador.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }
                }
                else
                {
                    // Duplicate names are reported through pValidaciones, not thrown, and the
                    // object is returned without being saved.
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesActualizador.GetDescripcion(ConstantesActualizador.errorActualizadorNoAgregado), null));
                }
                return pActualizador;
            }
            catch (PsigException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                // Same type-to-code mapping as the update and delete paths, but the message is
                // always "x could not be added", using description 400, whatever the code.
                int codigo = (int)Errores.errorGeneral;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    codigo = (int)Errores.exceptionOperationCancelled;
                }
                if (ex is ArgumentNullException)
                {
                    codigo = (int)Errores.exceptionArguementNull;
                }
                if (ex is NotSupportedException)
                {
                    codigo = (int)Errores.exceptionNotSupported;
                }
                if (ex is ObjectDisposedException)
                {
                    codigo = (int)Errores.exceptionObjectDisposed;
                }
                if (ex is InvalidOperationException)
                {
                    codigo = (int)Errores.exceptionInvalidOperation;
                }
                throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.Errores.xNoPudoAgregarse), Constantes.GetDescripcion(400)), ex, codigo);
            }
        }
        #endregion

        /// <summary>
        /// Actualizador - Obtener la pk de Actualizador
        /// </summary>
        /// <param name="pActualizador">Actualizador</param>
        /// <returns>string</returns>
        public string GetPkActualizador(Actualizador pActualizador)
        {
            // Reads the key through the ObjectContext's state manager, so pActualizador must be
            // tracked by mContexto; for an untracked object GetObjectStateEntry throws
            // InvalidOperationException, and nothing here catches it.
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pActualizador));
        }

        #endregion
    }
}
