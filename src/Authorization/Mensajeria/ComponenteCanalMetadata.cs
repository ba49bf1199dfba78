/*
 * Reads channel metadata rows (CanalMetadata) through the context mContexto inherited from
 * EntidadesBase: by channel id, by the related channel's code, by primary key or by the metadata's
 * own code. Each of the four readers wraps any failure in a PsigException whose description is the
 * ExecuteReader text and whose code tells an ArgumentNullException apart from any other error. The
 * insert and update overrides write nothing and return null, and the delete override opens the
 * connection, returns null and closes it again. GetPkCanalMetadata reads the key of an object that
 * this same context is already tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using SevenDatos;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using UtilesLogEntidad;

namespace SevenAuthComponente.Mensajeria
{
    /// <summary>
    /// Data-access component for CanalMetadata; the base constructor receives the connection
    /// string, and every method here works on the mContexto it provides.
    /// </summary>
    public class ComponenteCanalMetadata : EntidadesBase<CanalMetadata>, IDisposable
    {

        #region Constructores

        public ComponenteCanalMetadata(string pConnectionString)
            : base(pConnectionString) { }
        #endregion
        /// <summary>
        /// Adds nothing of its own to the base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }




        /// <summary>
        /// Devuelve la lista de CanalMetadata de un canal especifico
        /// </summary>
        /// <param name="pIdCanal"></param>
        /// <returns>Lista de CanalMetadata</returns>
        public IQueryable<CanalMetadata> CanalMetadataGetAll(long pIdCanal)
        {
            try
            {
                // The IQueryable is returned unexecuted, so the SQL runs only when the caller
                // enumerates it; database errors raised then happen outside this try and are not
                // wrapped in PsigException. A channel with no metadata yields an empty sequence.
                return mContexto.CanalMetadata
                            .Where(cm => cm.IdCanal == pIdCanal);
            }
            catch (ArgumentNullException e)
            {
                // Both catch blocks use the same ExecuteReader description; only the numeric code
                // differs, eArgumentNullException here and eHuboUnError below.
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eHuboUnError);
            }
        }

        /// <summary>
        /// Devuele una entidad canalMetadata
        /// </summary>
        /// <param name="pIdCanalMetadata"></param>
        /// <returns>CanalMetadata</returns>
        public CanalMetadata CanalMetadataGet(long pIdCanalMetadata)
        {
            try
            {
                // Find returns an entity the context already tracks without querying the database,
                // queries only otherwise, and returns null when no row has this key.
                return mContexto.CanalMetadata.Find(pIdCanalMetadata);
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eHuboUnError);
            }
        }
        /// <summary>
        /// Devuelve una lista de entidad canalMetadata de un canal
        /// </summary>
        /// <param name="canalCodigo"></param>
        /// <returns>List<CanalMetadata /></returns>
        public List<CanalMetadata> CanalMetadataGetByCanalCode(string canalCodigo)
        {
            try
            {
                // The filter goes through the Canal navigation property, so it compares the
                // related channel's Codigo. ToList runs the query inside the try, so database
                // errors here are wrapped, unlike in CanalMetadataGetAll.
                return mContexto.CanalMetadata
                            .Where(m => m.Canal.Codigo == canalCodigo)
                            .ToList();
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eHuboUnError);
            }
        }

        /// <summary>
        /// Devuelve una entidad metadata teniendo como parámetro el codigo del metadata
        /// </summary>
        /// <param name="pMetadataCodigo"></param>
        /// <returns>CanalMetadata</returns>
        public CanalMetadata CanalMetadataGet(string pMetadataCodigo)
        {
            try
            {
                // FirstOrDefault returns null when no metadata has this code; no ordering is
                // applied, so if several rows share the code, which one comes back is not fixed.
                return mContexto.CanalMetadata
                        .Where(c => c.Codigo == pMetadataCodigo)
                        .FirstOrDefault();
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.ExecuteReader), e, (int)eMensajesCodigos.eHuboUnError);
            }
        }

        protected override CanalMetadata DoInsert(CanalMetadata pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false) { return null; }
        protected override CanalMetadata DoUpdate(CanalMetadata pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario) { return null; }
        /// <summary>
        /// Utilice este método dentro del ABM de la entidad canalMetadata (o similar)  
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        /// <returns></returns>
        private CanalMetadata MetadataModificar(CanalMetadata pObjeto, List<Tuple<string, Exception>> pValidaciones, IDictionary<string, string> pDiccionario)
        {
            try
            {
                return pObjeto;
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eArgumentNullException), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (OptimisticConcurrencyException e)
            {
                int codigo = (int)eMensajesCodigos.eExceptionPolitica;
                throw new PsigException(Constantes.GetDescripcion(codigo), e, codigo);
            }
            catch (PsigException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eHuboUnError), e, (int)eMensajesCodigos.eHuboUnError);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }

        }

        protected override CanalMetadata DoDelete(CanalMetadata pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            CanalMetadata unCanalMetadata = null;
            // The connection is opened before the try, so the finally block below closes it on
            // every way out of the try.
            UtilesConexion.OpenConnection(mContexto);

            try
            {
                return unCanalMetadata;
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eArgumentNullException), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (OptimisticConcurrencyException e)
            {
                int codigo = (int)eMensajesCodigos.eExceptionPolitica;
                throw new PsigException(Constantes.GetDescripcion(codigo), e, codigo);
            }
            catch (PsigException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eHuboUnError), e, (int)eMensajesCodigos.eHuboUnError);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }

        }


        public string GetPkCanalMetadata(CanalMetadata pCanalMetadata)
        {
            // The DbContext is cast to IObjectContextAdapter to reach the ObjectStateManager;
            // GetObjectStateEntry throws InvalidOperationException when the object is not tracked
            // by this context, so pass an entity loaded or attached through this component.
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)this.mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pCanalMetadata));
        }

    }
}
