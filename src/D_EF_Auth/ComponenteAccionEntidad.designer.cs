namespace SevenAuthComponente
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Data;

    using System.ComponentModel.DataAnnotations;
    using GenericClases;
    using PsigInterfaces;
    using UtilesGenerales;
    using UtilesGenerales.Excepciones;
    using UtilesLogEntidad;
    using System.Data.Common;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using SevenUtilidades;
    using SevenDatos;

    public class ComponenteAccionEntidad : EntidadesBase<global::SevenDatos.AccionEntidad>, IDisposable
    {


        #region Contructor

        /// <summary>
        /// Constructor de la clase donde se resolverá el context a DAL
        /// </summary>
        public ComponenteAccionEntidad(string pConnectionString) : base(pConnectionString)
        {
        }

        public ComponenteAccionEntidad(SevenDatos.SevenAuthEntities pContext) : base(pContext)
        {

        }
        public ComponenteAccionEntidad(SevenDatos.SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            this.mConnectionString = pConnectionStringSistema;
        }
        #endregion

        public AccionEntidad AccionEntidadGet(long pIdAccionEntidad)
        {
            try
            {
                return mContexto.AccionEntidad
                                    .Where(ae => ae.IdAccionEntidad == pIdAccionEntidad).FirstOrDefault();
            }
            catch (ArgumentNullException aNullEx)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.PRM_CLAVE_NULA), aNullEx, Constantes.GenericExceptions.PRM_CLAVE_NULA);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.EXC_GENERICA), ex, Constantes.GenericExceptions.EXC_GENERICA);

            }
        }
        public AccionEntidad AccionEntidadGet(string pAccion, long pIdEntidad)
        {
            try
            {
                return mContexto.AccionEntidad
                                    .Where(ae => ae.Accion.ToLower() == pAccion.ToLower() && ae.IdEntidad == pIdEntidad).FirstOrDefault();
            }
            catch (ArgumentNullException aNullEx)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.PRM_CLAVE_NULA), aNullEx, Constantes.GenericExceptions.PRM_CLAVE_NULA);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.EXC_GENERICA), ex, Constantes.GenericExceptions.EXC_GENERICA);

            }
        }
        public AccionEntidad AccionEntidadGet(int pIndiceAccion, long pIdEntidad)
        {
            try
            {
                return mContexto.AccionEntidad
                                    .Where(ae => ae.IndiceAccion == pIndiceAccion && ae.IdEntidad == pIdEntidad).FirstOrDefault();
            }
            catch (ArgumentNullException aNullEx)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.PRM_CLAVE_NULA), aNullEx, Constantes.GenericExceptions.PRM_CLAVE_NULA);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.EXC_GENERICA), ex, Constantes.GenericExceptions.EXC_GENERICA);

            }
        }

        public IQueryable<AccionEntidad> AccionEntidadGetAll()
        {
            try
            {
                return mContexto.AccionEntidad.OrderBy(ae => ae.Accion).ThenBy(ae => ae.IdEntidad);
            }
            catch (ArgumentNullException aNullEx)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.PRM_CLAVE_NULA), aNullEx, Constantes.GenericExceptions.PRM_CLAVE_NULA);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.EXC_GENERICA), ex, Constantes.GenericExceptions.EXC_GENERICA);

            }
        }

        public bool AccionEntidadExiste(long pIdAccionEntidad)
        {
            try
            {
                return (mContexto.AccionEntidad
                                    .Where(ae => ae.IdAccionEntidad == pIdAccionEntidad)
                                    .FirstOrDefault() == null ? false : true);
            }
            catch (InvalidOperationException iEx)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.COL_VACIA), iEx, Constantes.GenericExceptions.COL_VACIA);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.EXC_GENERICA), ex, Constantes.GenericExceptions.EXC_GENERICA);

            }
        }
        public bool AccionEntidadExiste(string pAccion, long pIdEntidad)
        {
            try
            {
                return (mContexto.AccionEntidad
                                    .Where(ae => ae.Accion.ToLower() == pAccion.ToLower() && ae.IdEntidad == pIdEntidad)
                                    .FirstOrDefault() == null ? false : true);
            }
            catch (ArgumentNullException aNullEx)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.PRM_CLAVE_NULA), aNullEx, Constantes.GenericExceptions.PRM_CLAVE_NULA);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.GenericExceptions.EXC_GENERICA), ex, Constantes.GenericExceptions.EXC_GENERICA);

            }
        }

        #region GetPkAccionEntidad
        /// <summary>
        /// Obtiene la clave primaria para el objeto recibido como parémetro.
        /// </summary>
        public String GetPkAccionEntidad(SevenDatos.AccionEntidad pAccionEntidad)
        { 
        	return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)this.mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pAccionEntidad)); 
        }
        #endregion GetPkAccionEntidad

        private AccionEntidad AccionEntidadModificar(AccionEntidad pAccionEntidad, List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {
            DbTransaction transaccion = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaccion);

            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaccion);


                #region Obtener el objeto SIN BLOQUEO
                string[] pPK = new string[] { "IdAccionEntidad" };
                object[] pValoresPK = { pAccionEntidad.IdAccionEntidad };
                AccionEntidad pAccionEntTemp;
                RetornoNegocio lRet = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock<AccionEntidad>(mContexto, pPK, pValoresPK, out pAccionEntTemp);

                if (lRet.Codigo == Constantes.GenericExceptions.SIN_ERROR)
                {
                    mContexto.AccionEntidad.Attach(pAccionEntTemp);
                #endregion

                    #region Control de Concurrencia
                    if (pAccionEntTemp.EqualsVersionFila(pAccionEntidad))//No produjo error al hacer el attach, hacer lo que haya que hacer
                    {
                        pAccionEntidad.VersionFila = pAccionEntidad.VersionFila + 1;                    
                        mContexto.Entry(pAccionEntTemp).CurrentValues.SetValues(pAccionEntidad);
                        CargarDatosEntidadADiccionario(pAccionEntTemp, Metodos.Update, pDiccionario, pPrograma);
                        try
                        {
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                        }
                        catch (PsigException pEx)
                        {
                            throw new PsigException(ConstantesAccionEntidad.GetDescripcion(pEx.Codigo), pEx, pEx.Codigo);
                        }
                        transaccion.Commit();
                    }
                    else // si la version es distinta, se produce un error de concurrencia controlado
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
                    }
                    #endregion
                }
                else
                {  // si se obtiene un error en este control, se agrega a las validaciones que se le devuelvan al usuario
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRet.Codigo), lRet.ExcepcionPsig));
                }

                return pAccionEntidad;
            }
            catch (PsigException pEx)
            {
                transaccion.Rollback();
                throw pEx;
            }
            catch (Exception ex)
            {
                transaccion.Rollback();
                int lNumEx = Constantes.GenericExceptions.EXC_GENERICA;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException) { lNumEx = 121; }
                if (ex is ArgumentNullException) { lNumEx = Constantes.GenericExceptions.PRM_CLAVE_NULA; }
                if (ex is NotSupportedException) { lNumEx = Constantes.GenericExceptions.TIPO_NO_SOP; }
                if (ex is ObjectDisposedException) { lNumEx = Constantes.GenericExceptions.OBJ_DESTRUIDO; }
                if (ex is InvalidOperationException) { lNumEx = 201; }
                throw new PsigException(Constantes.GetDescripcion(lNumEx), ex, lNumEx);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }


        public void CargarDatosEntidadADiccionario(AccionEntidad pAccionEntidad, EntidadesBase<AccionEntidad>.Metodos pMetodo, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {

            CargarDatosEntidadADiccionario(pAccionEntidad, pMetodo, pDiccionario, pPrograma, null);

        }
        /// <summary>
        /// Implementa la insercion de un AccionEntidad
        /// </summary> 
        protected override AccionEntidad DoInsert(AccionEntidad pObjeto, List<Tuple<String, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {

                #region Persistencia de AccionEntidad
                LoadAssemblyLock();
                mContexto.AccionEntidad.Add(pObjeto);

                try
                {
                    ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);

                }
                catch (PsigException pEx)
                {
                    throw new PsigException(ConstantesAccionEntidad.GetDescripcion(pEx.Codigo), pEx, pEx.Codigo);
                }
                #endregion


                return pObjeto;
            }
            catch (PsigException pEx)
            {
                throw pEx;
            }
            catch (Exception ex)
            {

                int lNumEx = Constantes.GenericExceptions.EXC_GENERICA;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException) { lNumEx = 121; }
                if (ex is ArgumentNullException) { lNumEx = Constantes.GenericExceptions.PRM_CLAVE_NULA; }
                if (ex is NotSupportedException) { lNumEx = Constantes.GenericExceptions.TIPO_NO_SOP; }
                if (ex is ObjectDisposedException) { lNumEx = Constantes.GenericExceptions.OBJ_DESTRUIDO; }
                if (ex is InvalidOperationException) { lNumEx = 201; }
                throw new PsigException(Constantes.GetDescripcion(lNumEx), ex, lNumEx);
            }

        }


        /// <summary>
        /// Implementa la modificación de un AccionEntidad
        /// </summary> 
        protected override AccionEntidad DoUpdate(AccionEntidad pObjeto, string pContante, List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            if (pContante == ConstantesComponenteAccionEntidad.Entidad)
            {
                return this.AccionEntidadModificar(pObjeto, pValidaciones, pDiccionario, "Modificar AccionEntidad");
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Implementa la elminacion de un AccionEntidad
        /// </summary>
        protected override AccionEntidad DoDelete(AccionEntidad pObjeto, List<Tuple<String, Exception>> pValidaciones)
        {

            DbTransaction transaccion = null;
            AccionEntidad AccionEntidadADborrar = null;

            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaccion);

            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaccion);


                #region Obtener el objeto SIN BLOQUEO
                string[] pPK = new string[] { "IdAccionEntidad" };
                object[] pValoresPK = { pObjeto.IdAccionEntidad };
                AccionEntidad AccionEntidadTemp;
                RetornoNegocio lRet = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock<AccionEntidad>(mContexto, pPK, pValoresPK, out AccionEntidadTemp);
                #endregion


                if (lRet.Codigo == Constantes.GenericExceptions.SIN_ERROR)
                {
                    AccionEntidadADborrar = pObjeto;

                    // Se attachea el objeto
                    mContexto.Entry(AccionEntidadADborrar).State = System.Data.Entity.EntityState.Detached;
                    mContexto.AccionEntidad.Attach(AccionEntidadTemp);


                    if (AccionEntidadTemp.AccionEntidadRolEmpresa.Count == 0)
                    {
                        // Se intenta borrar el objeto y si puede lo elimina
                        mContexto.AccionEntidad.Remove(AccionEntidadTemp);
                        try
                        {
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                        }
                        catch (PsigException pEx)
                        {
                            throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(411)), pEx, pEx.Codigo);
                        }
                        transaccion.Commit();
                    }
                    else // no se elimina la entidad
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesAccionEntidad.GetDescripcion(7), null));
                    }
                }
                else
                {  // si se obtiene un error en este control, se agrega a las validaciones que se le devuelvan al usuario
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRet.Codigo), lRet.ExcepcionPsig));
                }

                return AccionEntidadADborrar;
            }
            catch (PsigException pEx)
            {
                transaccion.Rollback();
                throw pEx;
            }
            catch (Exception ex)
            {
                transaccion.Rollback();
                int lNumEx = Constantes.GenericExceptions.EXC_GENERICA;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException) { lNumEx = 121; }
                if (ex is ArgumentNullException) { lNumEx = Constantes.GenericExceptions.PRM_CLAVE_NULA; }
                if (ex is NotSupportedException) { lNumEx = Constantes.GenericExceptions.TIPO_NO_SOP; }
                if (ex is ObjectDisposedException) { lNumEx = Constantes.GenericExceptions.OBJ_DESTRUIDO; }
                if (ex is InvalidOperationException) { lNumEx = 201; }
                throw new PsigException(Constantes.GetDescripcion(lNumEx), ex, lNumEx);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }

        }

        public override void Dispose()
        {
            base.Dispose();
        }

    }
}
