/*
 * Stores generated messages and sends those waiting in the MensajeGeneradoCola queue.
 * EnviarTodosMensajes reads the queue in IdMensajeGenerado order and passes each message to the
 * inherited Update; this class's update step, DoUpdate, locks the row, checks its version, stamps
 * the send time, removes the queue entry, saves, and only then builds the channel metadata and
 * hands it to the handler named by Canal.Implementacion, committing only when that handler returns
 * code 0. The metadata list is built from fixed values stored on the channel (MetadataType 0,
 * CargarMetadataFija) followed by variable values stored on the message (MetadataType 1). DoInsert
 * and DoUpdate each open the connection and a transaction of their own and close the connection in
 * finally.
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
using InterfacesMensajeria;
using System.Data.Common;
using GenericClases;

namespace SevenAuthComponente.Mensajeria
{
    /// <summary>
    /// The constructor calls LoadFullClassNameMotorBD; mFullClassNameMotorBD is the value DoUpdate
    /// passes to the channel handler along with the connection string.
    /// </summary>
    public class ComponenteMensajeGenerado : EntidadesBase<MensajeGenerado>, IDisposable
    {

        #region Constructores

        public ComponenteMensajeGenerado(string pConnectionString)
            : base(pConnectionString) { LoadFullClassNameMotorBD(); }
        #endregion

        /// <summary>
        /// Builds the list a channel handler receives for one stored message. For each variable
        /// field of the channel, one entry is added per value the message holds for it. Example: a
        /// variable field To with two stored values produces two entries with CampoCod To, each
        /// carrying one Valor, while a variable field with no stored value adds nothing.
        /// </summary>
        private List<MetadataCanal> MetadataMensajeGeneradoGet(MensajeGenerado pMensajeGenerado, Canal pCanal)
        {
            List<InterfacesMensajeria.MetadataCanal> listaMetadataCanal = new List<InterfacesMensajeria.MetadataCanal>();
            // Fixed values are added first, so they precede every variable entry in the returned
            // list.
            CargarMetadataFija(pCanal, listaMetadataCanal);

            //Cargo los valores variables
            foreach (var configuracionVariableCanal in pCanal.CanalMetadata.Where(cm => cm.MetadataType == 1).ToList())
            {
                // Values are matched to the field by IdCanalMetadata, among those already in the
                // message's MensajeGeneradoValor collection.
                foreach (var valor in pMensajeGenerado.MensajeGeneradoValor.Where(mgv => mgv.IdCanalMetadata == configuracionVariableCanal.IdCanalMetadata).ToList())
                {
                    InterfacesMensajeria.MetadataCanal datoMetadataCanal = new InterfacesMensajeria.MetadataCanal();
                    datoMetadataCanal.IdCanalMetadata = configuracionVariableCanal.IdCanalMetadata;
                    datoMetadataCanal.CampoCod = configuracionVariableCanal.Codigo;
                    datoMetadataCanal.Texto = configuracionVariableCanal.Texto;
                    datoMetadataCanal.Formato = configuracionVariableCanal.Formato;
                    datoMetadataCanal.Tipo = configuracionVariableCanal.Tipo;
                    datoMetadataCanal.Encriptado = configuracionVariableCanal.Encriptado;
                    datoMetadataCanal.MinOccurs = configuracionVariableCanal.MinOccurs;
                    datoMetadataCanal.MaxOccurs = configuracionVariableCanal.MaxOccurs;
                    datoMetadataCanal.MetadataType = configuracionVariableCanal.MetadataType;

                    datoMetadataCanal.Valor = valor.Valor;

                    // The comparison is exact and case-sensitive. For a byte field the file data
                    // comes from ArchivoMsg, so a byte value without an ArchivoMsg throws
                    // NullReferenceException here.
                    if (configuracionVariableCanal.Tipo == "byte")
                    {
                        datoMetadataCanal.NombreArchivo = valor.ArchivoMsg.Nombre;
                        datoMetadataCanal.ContentType = valor.ArchivoMsg.ContentType;
                        datoMetadataCanal.IdArchivo = valor.ArchivoMsg.IdArchivo;
                        datoMetadataCanal.ValorArchivo = valor.ArchivoMsg.Valor;
                    }

                    listaMetadataCanal.Add(datoMetadataCanal);
                }
            }

            return listaMetadataCanal;
        }

        /// <summary>
        /// Appends, without clearing, one entry per stored CanalMetadataValor of each fixed field
        /// (MetadataType 0); a fixed field with no stored values adds nothing. It is public because
        /// EmailCanal builds the fixed part of a message this way without any stored
        /// MensajeGenerado.
        /// </summary>
        public void CargarMetadataFija(Canal pCanal, List<MetadataCanal> pListaMetadataCanal)
        {
            foreach (CanalMetadata configuracionFija in pCanal.CanalMetadata.Where(cm => cm.MetadataType == 0).ToList())
            {
                foreach (var valorFijo in configuracionFija.CanalMetadataValor)
                {
                    InterfacesMensajeria.MetadataCanal datoMetadataCanal = new InterfacesMensajeria.MetadataCanal();
                    datoMetadataCanal.IdCanalMetadata = configuracionFija.IdCanalMetadata;
                    datoMetadataCanal.CampoCod = configuracionFija.Codigo;
                    datoMetadataCanal.Texto = configuracionFija.Texto;
                    datoMetadataCanal.Formato = configuracionFija.Formato;
                    datoMetadataCanal.Tipo = configuracionFija.Tipo;
                    datoMetadataCanal.Encriptado = configuracionFija.Encriptado;
                    datoMetadataCanal.MinOccurs = configuracionFija.MinOccurs;
                    datoMetadataCanal.MaxOccurs = configuracionFija.MaxOccurs;
                    datoMetadataCanal.MetadataType = configuracionFija.MetadataType;

                    datoMetadataCanal.Valor = valorFijo.Valor;
                    // As in the variable case, a byte field copies its file name, content type, id
                    // and content from ArchivoMsg, which must be present.
                    if (configuracionFija.Tipo == "byte")
                    {
                        datoMetadataCanal.NombreArchivo = valorFijo.ArchivoMsg.Nombre;
                        datoMetadataCanal.ContentType = valorFijo.ArchivoMsg.ContentType;
                        datoMetadataCanal.IdArchivo = valorFijo.ArchivoMsg.IdArchivo;
                        datoMetadataCanal.ValorArchivo = valorFijo.ArchivoMsg.Valor;
                    }

                    pListaMetadataCanal.Add(datoMetadataCanal);
                }
            }
        }

        /// <summary>
        /// Devuele una entidad mensajeGenerado
        /// </summary>
        /// <param name="pMensajeId"></param>
        /// <returns>MensajeGenerado</returns>
        public MensajeGenerado MensajeGeneradolGet(long pMensajeId)
        {
            try
            {
                // Returns null when no message has this id.
                return mContexto.MensajeGenerado
                            .Where(m => m.IdMensajeGenerado == pMensajeId)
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

        /// <summary>
        /// Devuelve la lista de MensajesGeneradosCola ordenada por mensaje generado
        /// </summary>
        /// <returns>Lista de mensajesGeneradosCola</returns>
        public IQueryable<MensajeGeneradoCola> MensajeGeneradoColaGetAll()
        {
            try
            {
                // Returned unexecuted; the ordering sets the order in which EnviarTodosMensajes
                // processes messages, lowest IdMensajeGenerado first.
                return mContexto.MensajeGeneradoCola
                            .OrderBy(e => e.IdMensajeGenerado);
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eArgumentNullException), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eHuboUnError), e, (int)eMensajesCodigos.eHuboUnError);
            }
        }

        /// <summary>
        /// Devuelve la lista de MensajeGeneradoValor filtrada de un mensaje generado y un metadata del mismo canal
        /// </summary>
        /// <param name="pIdMensajeGenerado"></param>
        /// <param name="pIdCanalMetadata"></param>
        /// <returns>Lista de mensajeGeneradoValor</returns>
        public IQueryable<MensajeGeneradoValor> MensajeGeneradoValorGetAll(long pIdMensajeGenerado, long pIdCanalMetadata)
        {
            try
            {
                // Returned unexecuted; both the message id and the metadata id must match.
                return mContexto.MensajeGeneradoValor
                            .Where(mgv => mgv.IdMensajeGenerado == pIdMensajeGenerado && mgv.IdCanalMetadata == pIdCanalMetadata);
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eArgumentNullException), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eHuboUnError), e, (int)eMensajesCodigos.eHuboUnError);
            }
        }


        public override void Dispose()
        {
            base.Dispose();
        }


        /// <summary>
        /// Metodo para envíar los mensajes en cola
        /// </summary>
        /// <param name="pValidaciones"></param>
        public string EnviarTodosMensajes(List<Tuple<string, Exception>> pValidaciones)
        {
            // Stays null when the loop finishes with pValidaciones empty; otherwise the
            // ErrorEnvioMensajes description is returned.
            string descError = null;

            try
            {
                // ToList reads the whole queue before the loop, since each successful update
                // removes its queue entry; it also runs the query inside the try, so its errors
                // are wrapped.
                foreach (var mensaje in MensajeGeneradoColaGetAll().ToList())
                {
                    // The send logic of this class is the DoUpdate override below, which records
                    // lock and version failures in pValidaciones instead of throwing.
                    Update(mensaje.MensajeGenerado, pValidaciones, ConstantesComponenteMensajesGenerados.Entidad);

                    // pValidaciones is shared across the loop, so the first message that records a
                    // problem stops it and later messages stay queued. A list that already holds
                    // entries when passed in also stops the loop after the first message.
                    if (pValidaciones.Count != 0)
                        break;
                }

                if (pValidaciones.Count != 0)
                {
                    descError = Constantes.GetDescripcion((int)eMensajesCodigos.ErrorEnvioMensajes);
                    return descError;
                }
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eArgumentNullException), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (PsigException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eHuboUnError), e, (int)eMensajesCodigos.eHuboUnError);
            }

            return descError;
        }


        #region abstracts
        /// <summary>
        /// Método que inserta los mensajes generados
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        /// <returns>MensajeGenerado</returns>
        protected override MensajeGenerado DoInsert(MensajeGenerado pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            DbTransaction dbTransaction = null;
            UtilesConexion.OpenConnection(mContexto);
            // The connection and transaction start before the try so that each catch block can
            // roll back and the finally block can close the connection.
            UtilesConexion.BeginTransaction(mContexto, ref dbTransaction);

            try
            {
                // Loads mAssemblyLock, which the SaveChanges call below depends on, so it must run
                // first.
                LoadAssemblyLockDeXml();

                // Enlists the context in the transaction just begun, so SaveChanges writes inside
                // it and the rollbacks below undo it.
                mContexto.Database.UseTransaction(dbTransaction);
                mContexto.MensajeGenerado.Add(pObjeto);
                try
                {
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    // A PsigException from the save is rewrapped with the description for its own
                    // code; the outer catch then rolls back and rethrows it.
                    throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }

                // Commit happens only after SaveChanges succeeded.
                dbTransaction.Commit();

                return pObjeto;
            }
            catch (ArgumentNullException e)
            {
                dbTransaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eArgumentNullException), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (OptimisticConcurrencyException e)
            {
                dbTransaction.Rollback();
                int codigo = (int)eMensajesCodigos.eExceptionPolitica;
                throw new PsigException(Constantes.GetDescripcion(codigo), e, codigo);
            }
            catch (PsigException e)
            {
                dbTransaction.Rollback();
                throw e;
            }
            catch (Exception e)
            {
                dbTransaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eHuboUnError), e, (int)eMensajesCodigos.eHuboUnError);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        protected override MensajeGenerado DoUpdate(MensajeGenerado pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            DbTransaction dbTransaction = null;
            MensajeGenerado unMensajeGeneradoBD = null;

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref dbTransaction);

            try
            {
                LoadAssemblyLockDeXml();
                mContexto.Database.UseTransaction(dbTransaction);

                #region leoo el lock
                // Stays null when the IntentosBloqueoRegistro parameter does not exist, and is
                // passed to EjecutarSentenciaLock as it is.
                int? intentosBloqueo = null;

                ComponenteEmpresa unComponenteEmpresa = new ComponenteEmpresa(mConnectionString);
                Empresa unaEmpresa = unComponenteEmpresa.EmpresaGet(pObjeto.IdEmpresa);

                ComponenteParametroGlobalEmpresaUsuario unComponenteParametro = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // The parameter is read for the generic company of the installation that owns the
                // message's company. A missing company, or a Valor that is not an integer in
                // Convert.ToInt32, ends in the generic catch, which rolls back and throws
                // eHuboUnError.
                ParametroGlobalEmpresaUsuario unParametro = unComponenteParametro.ParametroGetPorNombre(unaEmpresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");

                if (unParametro != null)
                    intentosBloqueo = Convert.ToInt32(unParametro.Valor);

                // Key name and value that identify the row to lock; the lock call also returns the
                // row as stored, through unMensajeGeneradoBD.
                string[] nombreCamposPk = { "IdMensajeGenerado" };
                object[] valoresPk = { pObjeto.IdMensajeGenerado };

                RetornoNegocio retornoLock = mAssemblyLock.EjecutarSentenciaLock<MensajeGenerado>(mContexto, nombreCamposPk, valoresPk, out unMensajeGeneradoBD, intentosBloqueo, "");

                #endregion

                // Code 0 means the lock was obtained. Any other code adds its description and
                // exception to pValidaciones, and nothing is saved or committed.
                if (retornoLock.Codigo == 0)
                {
                    // The caller's object is detached so that the database copy with the same key
                    // can be attached; the context cannot track two instances with one key.
                    mContexto.Entry(pObjeto).State = EntityState.Detached;
                    mContexto.MensajeGenerado.Attach(unMensajeGeneradoBD);
                    // Proceeds only when EqualsVersionFila accepts the caller's object against the
                    // stored row; otherwise the update-concurrency message goes to pValidaciones
                    // and nothing is written.
                    if (unMensajeGeneradoBD.EqualsVersionFila(pObjeto))
                    {
                        pObjeto.FechaHoraEnviados = DateTime.Now;
                        // Send time and version are set on the caller's object, then copied onto
                        // the tracked row by SetValues. Example: a row read with VersionFila 3 is
                        // saved with 4.
                        pObjeto.VersionFila++;

                        mContexto.Entry(unMensajeGeneradoBD).CurrentValues.SetValues(pObjeto);
                        // Removing the queue entry in the same transaction takes the message off
                        // the queue only if the commit below happens.
                        mContexto.MensajeGeneradoCola.Remove(unMensajeGeneradoBD.MensajeGeneradoCola);
                        CargarDatosEntidadADiccionario(unMensajeGeneradoBD, Metodos.Update, pDiccionario, "Modificación Mensajes Generados");

                        try
                        {
                            // The save happens before the send; if the send fails, the
                            // PsigException below is caught, the transaction rolls back, and the
                            // message keeps its queue entry and old version.
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }

                        // Metadata is built from the tracked row, reaching the channel through
                        // CanalEmpresa.Canal.
                        List<MetadataCanal> metadatosMsg = MetadataMensajeGeneradoGet(unMensajeGeneradoBD, unMensajeGeneradoBD.CanalEmpresa.Canal);
                        // The handler is created from the type name in Canal.Implementacion and
                        // cast to IManejadorCanal; a type that does not implement it throws
                        // InvalidCastException, which the generic catch turns into eHuboUnError
                        // after rollback.
                        RetManejadorCanal resultadoEnvio = ((IManejadorCanal)UtilesGenerales.UtilesGral.CreateInstance(unMensajeGeneradoBD.CanalEmpresa.Canal.Implementacion)).EnviarMensaje(metadatosMsg, mConnectionString, mFullClassNameMotorBD);

                        if (resultadoEnvio.Codigo != 0)
                        {
                            // A non-zero handler code becomes a PsigException with the handler's
                            // own description and eCodErrorCanal, which the catch below rolls back
                            // and rethrows.
                            throw new PsigException(resultadoEnvio.Descripcion, (int)eMensajesCodigos.eCodErrorCanal);
                        }
                        dbTransaction.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion((int)eMensajesCodigos.ErrorBD_UpdateConcurrency), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion((int)retornoLock.Codigo), retornoLock.ExcepcionPsig));
                }
                // Returns whatever the lock call placed in unMensajeGeneradoBD, also on the paths
                // that only recorded a validation.
                return unMensajeGeneradoBD;
            }
            catch (ArgumentNullException e)
            {
                dbTransaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eArgumentNullException), e, (int)eMensajesCodigos.eArgumentNullException);
            }
            catch (OptimisticConcurrencyException e)
            {
                dbTransaction.Rollback();
                int codigo = (int)eMensajesCodigos.eExceptionPolitica;
                throw new PsigException(Constantes.GetDescripcion(codigo), e, codigo);
            }
            catch (PsigException e)
            {
                dbTransaction.Rollback();
                throw e;
            }
            catch (Exception e)
            {
                dbTransaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion((int)eMensajesCodigos.eHuboUnError), e, (int)eMensajesCodigos.eHuboUnError);
            }
            finally
            {
                // Runs on every path, including after a commit or a rollback.
                mContexto.Database.Connection.Close();
            }
        }
        #endregion
    }
}
