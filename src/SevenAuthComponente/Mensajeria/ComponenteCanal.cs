/*
 * Reads and writes channel records (Canal) and their related rows (company links, metadata,
 * metadata values, metadata history, file attachments) through the Entity Framework context
 * mContexto that the base class provides. The read methods either return deferred queries or load
 * single entities, and wrap failures in PsigException with code 204 or 200. The writes come in
 * through the base-class overrides DoInsert, DoUpdate and DoDelete, and DoUpdate picks one of four
 * private routines from a text key. Every write calls LoadAssemblyLock before using mAssemblyLock,
 * which takes row locks (EjecutarSentenciaLock) and runs SaveChanges. The three metadata routines
 * open the connection, begin one DbTransaction and attach it to the context, then commit or roll
 * back, and they close the connection in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Resources;
using SevenDatos;
using UtilesGenerales;
using System.Data.Entity.Validation;
using SevenUtilidades;
using System.Data.Entity.Core;
using InterfacesMensajeria;
using GenericClases;
using UtilesEF;
using PsigInterfaces;
using UtilesGenerales.Excepciones;
using System.Data.Entity.Infrastructure;
using UtilesGenerales.Encriptar;
using System.Data.SqlClient;
using System.Data.Common;
using UtilesLogEntidad;

namespace SevenAuthComponente.Mensajeria
{
	/// <summary>
	/// Write methods report lock and version conflicts by adding (message, exception) tuples to
	/// pValidaciones instead of throwing. Database and unexpected errors are thrown as
	/// PsigException, with OptimisticConcurrencyException mapped to code 121 and anything
	/// unrecognised mapped to code 200.
	/// </summary>
	public class ComponenteCanal : EntidadesBase<Canal>, IDisposable
	{
		/// <summary>
		///     Metodos de lectura para Canales y sus entidades relacionadas.
		/// </summary>
		#region "Constructores"

		/// <summary>
		/// Constructor del Componente Canal
		/// </summary>
		/// <param name="pConnectionString">Cadena de conexión</param>
		public ComponenteCanal(string pConnectionString) : base(pConnectionString) { }

		/// <summary>
		/// Contructor Interno.
		/// </summary>
		/// <param name="pContext"></param>
		public ComponenteCanal(SevenAuthEntities pContext, string pConnectionStringSistema)
			: base(pContext)
		{
			// This constructor reuses a context the caller already owns, and stores the separate
			// system connection string that it is given in mConnectionString.
			mConnectionString = pConnectionStringSistema;
		}

        /// <summary>
        /// Only delegates to the base class, so the context's lifetime is handled there.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
		#endregion

		#region "Métodos Get"

		/// <summary>
		/// Retorna el total de canales.
		/// </summary>
		/// <returns>Entero con el total de Canales.</returns>
		public int GetCanalCantidad()
		{
			try
			{
				// Count runs the query at once, so a database error surfaces inside this try
				// block.
				return mContexto.Canal.Count();
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(352), ex, 204);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
			}
		}

		/// <summary>
		/// Retorna todos los canales
		/// </summary>
		/// <returns>IQueryable de canales.</returns>
		public IQueryable<Canal> CanalGetAll()
		{
			try
			{
				// The DbSet is returned as a deferred query. The catch blocks only cover getting
				// the set; errors raised while the caller enumerates the query escape them
				// unwrapped.
				return mContexto.Canal;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
			}
		}

		public IQueryable<CanalEmpresa> CanalEmpresaGet(long pIdCanal)
		{
			try
			{
				// This is also deferred, so the filter on pIdCanal runs only when the caller
				// enumerates the result.
				return mContexto.CanalEmpresa.Where(cp => cp.IdCanal == pIdCanal);
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
			}
		}

		/// <summary>
		/// Retorna el canal según el ID pasado por parámetros.
		/// </summary>
		/// <param name="pCanalId">ID del canal.</param>
		/// <returns>Instancia de canal.</returns>
		public Canal CanalGet(long pCanalId)
		{
			try
			{
				// Find first looks among the entities the context already tracks, and only then
				// queries the database. It returns null when no channel has that key.
				return mContexto.Canal.Find(pCanalId);
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
			}
		}

        /// <summary>
        /// Retorna el canal según el código pasado por parámetros.
        /// </summary>
        /// <param name="pCanalCod">código del canal.</param>
        /// <returns>Instancia de canal.</returns>
        public Canal CanalGet(string pCanalCod)
        {
            try
            {
                // The Include eagerly loads CanalMetadata with the channel. FirstOrDefault gives
                // null when no channel has this code.
                return (from c in mContexto.Canal.Include("CanalMetadata") where c.Codigo == pCanalCod select c).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
            }
        }
        
        /// <summary>
        /// Retorna la metadata según su ID.
        /// </summary>
        public CanalMetadata CanalMetadataGet(long idCanalMetadata)
        {
           // Unlike its neighbours, this method has no try block, so exceptions reach the caller
           // unwrapped. It returns null when the id does not exist.
           return mContexto.CanalMetadata.Where(c => c.IdCanalMetadata == idCanalMetadata).FirstOrDefault();
        }

		/// <summary>
		/// Retorna la lista de valores de metadata asociada a una metadata de canal.
		/// </summary>
		/// <param name="idCanalMetadata">Clave primaria de CanalMetadata.</param>
		/// <returns>Lista de CanalMetadataValor.</returns>
		public List<CanalMetadataValor> CanalMetadataValorGet(long idCanalMetadata)
		{
			try
			{
                // When no metadata has this id, FirstOrDefault yields null and reading
                // CanalMetadataValor throws NullReferenceException. The general catch turns that
                // into a PsigException with code 200.
                return mContexto.CanalMetadata.Where(c => c.IdCanalMetadata == idCanalMetadata).FirstOrDefault().CanalMetadataValor.ToList();
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
			}
		}

		/// <summary>
		/// Retorna la lista el CanalMetadata Valor según idCanalMetadata y Ocurrencia
		/// </summary>
		/// <returns>CanalMetadataValor.</returns>
		public CanalMetadataValor CanalMetadataValorGet(long pIdCanalMetadata, long pOcurrencia)
		{
			try
			{
                // This returns the single value for one occurrence of a repeatable metadata field,
                // or null when that occurrence does not exist.
                return mContexto.CanalMetadataValor.Where(c => c.IdCanalMetadata == pIdCanalMetadata && c.Ocurrencia == pOcurrencia).FirstOrDefault();
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
			}
		}

		/// <summary>
		/// Retorna la descripción del canal.
		/// </summary>
		/// <param name="canalCod">código del canal.</param>
		/// <returns></returns>
		public string CanalDescGet(string canalCod)
		{
			try
			{
				// An unknown code makes FirstOrDefault return null. Reading Descripcion then
				// throws, and the general catch reports it as code 200.
				return mContexto.Canal.Where(c => c.Codigo == canalCod).FirstOrDefault().Descripcion;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
			}
		}
		/// <summary>
		///     Inserta un Canal
		/// </summary>
		/// <param name="pObjeto">Ente de Canal a insertar</param>
		/// <param name="pValidaciones">validaciones tipo System.Tuple&lt;string, Exception&gt;</param>
		/// <returns>Devuelve un Canal Insertado</returns>
		protected override Canal DoInsert(Canal pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
		{
			try
			{
				// LoadAssemblyLock must run before mAssemblyLock is used, and every write method
				// here starts this way.
				LoadAssemblyLock();
				mContexto.Canal.Add(pObjeto);


				try
				{
					// A PsigException from the save keeps its code but is re-thrown with the
					// channel-specific text for that code. The outer PsigException catch then
					// passes it through unchanged.
					mAssemblyLock.SaveChanges(mContexto);
				}
				catch (PsigException ex)
				{
					throw new PsigException(ConstantesCanal.GetDescripcion(ex.Codigo), ex, ex.Codigo);
				}

				return pObjeto;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
			}
			catch (OptimisticConcurrencyException ex)
			{
				int parametro = 121;
				throw new PsigException(Constantes.GetDescripcion(parametro), ex, parametro);
			}
			catch (PsigException ex)
			{
				throw ex;
			}
			catch (System.Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
			}
		}

		protected override Canal DoUpdate(Canal pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
		{
			// The text key chooses the routine, and each routine receives its own program label
			// for the change record. An unknown key returns null without touching the database.
			switch (pContante)
			{
				case "Entidad":
					return CanalModificar(pObjeto, pValidaciones, pDiccionario, "Modificar Canal");

				case "AgregarCanalMetadata":
					return AgregarCanalMetadata(pObjeto, pValidaciones, pDiccionario, "Agregar Metadata Canal");

				case "ModificarCanalMetadata":
					return ModificarCanalMetadata(pObjeto, pValidaciones, pDiccionario, "Modificar Canal Metadata");

				case "EliminarCanalMetadata":
					return EliminarCanalMetadata(pObjeto, pValidaciones, pDiccionario, "Eliminar Canal Metadata");

				default:
					return null;
			}
		}

		/// <summary>
		/// Deletes each metadata row that pObjeto lists, together with its values, inside one
		/// transaction. It refuses once any generated message exists for the channel. It returns
		/// the channel of the last metadata row it deleted, or null when no row could be locked.
		/// </summary>
		private Canal EliminarCanalMetadata(Canal pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
		{
			DbTransaction dbTransaction = null;
			Canal pCanal = null;

			UtilesConexion.OpenConnection(mContexto);
			UtilesConexion.BeginTransaction(mContexto, ref dbTransaction);

			try
			{
				LoadAssemblyLock();
				mContexto.Database.UseTransaction(dbTransaction);

				foreach (CanalMetadata canalMetadata in pObjeto.CanalMetadata)
				{
					CanalMetadata CanalMetadataLock;
					// This locks the metadata row by primary key. A non-zero code means the lock
					// failed: that row is skipped and noted in pValidaciones, and the loop
					// continues.
					RetornoNegocio resultadoBlock = mAssemblyLock.EjecutarSentenciaLock<CanalMetadata>(mContexto, new string[] { "IdCanalMetadata" }, new object[] { canalMetadata.IdCanalMetadata }, out CanalMetadataLock);

					if (resultadoBlock.Codigo == 0)
					{
						mContexto.CanalMetadata.Attach(CanalMetadataLock);

						// If even one generated message exists for this channel, the exception
						// rolls back the whole transaction, including rows already deleted earlier
						// in this loop.
						if (mContexto.MensajeGenerado.Where(c => c.IdCanal == CanalMetadataLock.IdCanal).FirstOrDefault() != null)
							throw new PsigException(ConstantesCanal.GetDescripcion(440), 204);


						// The channel is read before the metadata row is removed, while its
						// navigation property is still available.
						pCanal = CanalMetadataLock.Canal;

						// The history collection is cleared only when values exist. When there are
						// no values, the history is left as it is.
						if (CanalMetadataLock.CanalMetadataValor.Count > 0)
						{
							foreach (CanalMetadataValor canalMetadataValor in CanalMetadataLock.CanalMetadataValor.ToList())
							{
								mContexto.CanalMetadataValor.Remove(canalMetadataValor);
							}
							CanalMetadataLock.CanalMetadataHistorial.Clear();
						}

						try
						{
							// The child values are saved first, and the metadata row is removed
							// afterwards in a separate save.
							mAssemblyLock.SaveChanges(mContexto);
						}
						catch (PsigException ex)
						{
							throw new PsigException(ConstantesCanal.GetDescripcion(35), ex, ex.Codigo);
						}
						mContexto.CanalMetadata.Remove(CanalMetadataLock);

						// The change record is built from a new, empty Canal rather than from the
						// deleted data.
						CargarDatosEntidadADiccionario(new Canal(), Metodos.Update, pDiccionario, pPrograma);
						try
						{
							mAssemblyLock.SaveChanges(mContexto);
						}
						catch (PsigException ex)
						{
							throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(424)), ex, ex.Codigo);
						}
					}
					else
					{
						pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion((int)resultadoBlock.Codigo), resultadoBlock.ExcepcionPsig));
					}
				}
				// Unlike the add and modify routines, this commit does not depend on
				// pValidaciones, so rows that were locked successfully are deleted even when other
				// rows failed to lock.
				dbTransaction.Commit();

				return pCanal;
			}
			catch (ArgumentNullException ex)
			{
				dbTransaction.Rollback();
				throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
			}
			catch (OptimisticConcurrencyException ex)
			{
				dbTransaction.Rollback();
				int parametro = 121;
				throw new PsigException(Constantes.GetDescripcion(parametro), ex, parametro);
			}
			catch (PsigException ex)
			{
				dbTransaction.Rollback();
				throw ex;
			}
			catch (System.Exception ex)
			{
				dbTransaction.Rollback();
				throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
			}
			finally
			{
				mContexto.Database.Connection.Close();
			}
		}

		/// <summary>
		/// Updates each listed metadata definition and its single value inside one transaction.
		/// Where the code decides it, the previous value or file is moved into
		/// CanalMetadataHistorial first. The method always returns null.
		/// </summary>
		private Canal ModificarCanalMetadata(Canal pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
		{
			DbTransaction dbTransaction = null;
			UtilesConexion.OpenConnection(mContexto);
			UtilesConexion.BeginTransaction(mContexto, ref dbTransaction);

			try
			{
				//Transaccion alcanza para todos los context
				LoadAssemblyLock();
				mContexto.Database.UseTransaction(dbTransaction);

				CanalMetadata canalMetadataViejo = null;

				foreach (CanalMetadata canalMetadata in pObjeto.CanalMetadata)
				{
					canalMetadataViejo = mContexto.CanalMetadata.Find(canalMetadata.IdCanalMetadata);

					// The encrypted flag cannot be changed on existing metadata. An attempt
					// records message 47 and skips only this item.
					if (canalMetadataViejo.Encriptado != canalMetadata.Encriptado)
					{
						pValidaciones.Add(new Tuple<string, Exception>(ConstantesCanal.GetDescripcion(47), null));
						continue;
					}

					// Only metadata of type "string" can be encrypted. Other types record message
					// 46 and are skipped.
					if (canalMetadata.Encriptado && canalMetadata.Tipo != "string")
					{
						pValidaciones.Add(new Tuple<string, Exception>(ConstantesCanal.GetDescripcion(46), null));
						continue;
					}
					
					CanalMetadata canalMetadataLock = null;
					RetornoNegocio resultadoBlock = mAssemblyLock.EjecutarSentenciaLock<CanalMetadata>(mContexto, new string[] { "IdCanalMetadata" }, new object[] { canalMetadata.IdCanalMetadata }, out canalMetadataLock);

					if (resultadoBlock.Codigo == 0)
					{
						string nuevoValor = "";

						//Seteo nuevo valor. Siateriormente tenia algo y estaba encriptado lo dejo como estaba.
						if (canalMetadata.CanalMetadataValor.Count > 0)
						{
							if (canalMetadata.Encriptado)
							{
								// The literal "******" means the value was not changed, so the old
								// stored ciphertext is kept. Any other text is encrypted again.
								// For example, sending "******" keeps the old encrypted value,
								// while sending "abc" stores Encrypt("abc").
								if (canalMetadata.CanalMetadataValor.First().Valor == "******")
								{
									nuevoValor = canalMetadataViejo.CanalMetadataValor.First().Valor;
								}
								else
								{
									CEncriptador cEncriptador = new CEncriptador();
									nuevoValor = cEncriptador.Encrypt(canalMetadata.CanalMetadataValor.First().Valor);
								}
							}
							else
							{
								nuevoValor = canalMetadata.CanalMetadataValor.First().Valor;
							}
						}
						else
						{
							nuevoValor = "";
						}

						// This is case one: a text metadata (MetadataType 0) whose old value
						// differs from the new value and has no attached file. A history row saves
						// the old value before it is overwritten below.
						if (canalMetadataLock.MetadataType == 0
							&& canalMetadataViejo.CanalMetadataValor.Count > 0
							&& canalMetadataViejo.CanalMetadataValor.First().Valor != nuevoValor
							&& canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg == null)
						{
							CanalMetadataHistorial chm = new CanalMetadataHistorial
							{
								IdCanalMetadata = canalMetadataLock.IdCanalMetadata,
								Fecha = DateTime.Now
							};

							if (canalMetadataViejo.CanalMetadataValor.First().Valor != null) chm.Valor = canalMetadataViejo.CanalMetadataValor.First().Valor;

							mContexto.CanalMetadataHistorial.Add(chm);
							mAssemblyLock.SaveChanges(mContexto);
						}
						//Si cambio el tipo a archivo binario.
						else if (canalMetadata.MetadataType == 1 && canalMetadataViejo.MetadataType == 0)
						{
							if (canalMetadataViejo.CanalMetadataValor.Count > 0 && mContexto.MensajeGenerado.Where(c => c.IdCanal == canalMetadataViejo.IdCanal).FirstOrDefault() == null)
							{
								CanalMetadataHistorial chm = new CanalMetadataHistorial
								{
									IdCanalMetadata = canalMetadataLock.IdCanalMetadata,
									Fecha = DateTime.Now
								};
								chm.ArchivoMsg = canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg;

								mContexto.CanalMetadataHistorial.Add(chm);
								if (canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg != null) mContexto.ArchivoMsg.Remove(canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg);
								mContexto.CanalMetadataValor.Remove(canalMetadataViejo.CanalMetadataValor.First());

								mAssemblyLock.SaveChanges(mContexto);
							}
						}
                        else if (canalMetadataLock.MetadataType == 0 && canalMetadataViejo.CanalMetadataValor.Count > 0 && canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg != null)
                        {
                            if (
                                (
                                    canalMetadata.CanalMetadataValor.Count > 0 &&
                                    canalMetadata.CanalMetadataValor.First().ArchivoMsg != null &&
                                    canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg !=
                                    canalMetadata.CanalMetadataValor.First().ArchivoMsg
                                )
                                ||
                                (
                                    canalMetadata.Tipo != canalMetadataViejo.Tipo
                                )
                               )
                            {
                                if (mContexto.MensajeGenerado.Where(c => c.IdCanal == canalMetadataViejo.IdCanal).FirstOrDefault() == null)
                                {
                                    CanalMetadataHistorial chm = new CanalMetadataHistorial
                                    {
                                        IdCanalMetadata = canalMetadataLock.IdCanalMetadata,
                                        Fecha = DateTime.Now
                                    };
                                    chm.ArchivoMsg = canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg;

                                    mContexto.CanalMetadataHistorial.Add(chm);
                                    mContexto.ArchivoMsg.Remove(canalMetadataViejo.CanalMetadataValor.First().ArchivoMsg);

                                    mAssemblyLock.SaveChanges(mContexto);
                                }
                            }
                        }
                        
						// The row is queried again so that the copy below is made on the tracked
						// entity.
						CanalMetadata cmAux = mContexto.CanalMetadata.Where(c => c.IdCanalMetadata == canalMetadata.IdCanalMetadata).FirstOrDefault();

						cmAux.Formato = canalMetadata.Formato;
						cmAux.Codigo = canalMetadata.Codigo;
						cmAux.Tipo = canalMetadata.Tipo;
						cmAux.MinOccurs = canalMetadata.MinOccurs;
						cmAux.MaxOccurs = canalMetadata.MaxOccurs;
						cmAux.MetadataType = canalMetadata.MetadataType;
						cmAux.Largo = canalMetadata.Largo;
						// VersionFila is copied exactly as the caller sent it; nothing here
						// increments it.
						cmAux.VersionFila = canalMetadata.VersionFila;
						cmAux.Texto = canalMetadata.Texto;

						if (cmAux.MetadataType == 0)
						{
							//Update archivo en Metadata
							//Si es archivo pongo el valor en el cmv asociado al nuevo ArchivoMsg.
							if (canalMetadata.CanalMetadataValor.Count > 0 && canalMetadata.CanalMetadataValor.First().ArchivoMsg != null)
							{
								// When no value row exists yet, one is created so that First()
								// below has a target. The ArchivoMsg it is created with is
								// replaced right away.
								if (cmAux.CanalMetadataValor.Count == 0)
								{
									cmAux.CanalMetadataValor.Add(new CanalMetadataValor
									{
										ArchivoMsg = new ArchivoMsg()
									});
								}

								cmAux.CanalMetadataValor.First().ArchivoMsg = canalMetadata.CanalMetadataValor.First().ArchivoMsg;
							}
							//Update texto en Metadata
							else
							{
								if (cmAux.CanalMetadataValor.Count == 0)
								{
									cmAux.CanalMetadataValor.Add(new CanalMetadataValor());
								}

								// For text values, nuevoValor is written, which is already
								// encrypted or kept as the old value. If the caller sent no value,
								// an empty string is written.
								cmAux.CanalMetadataValor.First().Valor = nuevoValor;
							}
						}

						CargarDatosEntidadADiccionario(new Canal(), Metodos.Update, pDiccionario, pPrograma);
						try
						{
							mAssemblyLock.SaveChanges(mContexto);
						}
						catch (PsigException ex)
						{
							throw new PsigException(ConstantesCanal.GetDescripcion(ex.Codigo), ex, ex.Codigo);
						}
					}
				}

				// The commit happens only when the list is empty, and that includes entries the
				// caller added before this call. Otherwise nothing in this method commits the
				// changes saved inside the transaction.
				if (pValidaciones.Count == 0)
				{
					dbTransaction.Commit();
				}

				return null;
			}
			catch (ArgumentNullException ex)
			{
				dbTransaction.Rollback();
				throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
			}
			catch (OptimisticConcurrencyException ex)
			{
				dbTransaction.Rollback();
				int parametro = 121;
				throw new PsigException(Constantes.GetDescripcion(parametro), ex, parametro);
			}
			catch (PsigException ex)
			{
				dbTransaction.Rollback();
				throw ex;
			}
			catch (System.Exception ex)
			{
				dbTransaction.Rollback();
				throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
			}
			finally
			{
				mContexto.Database.Connection.Close();
			}
		}

		/// <summary>
		/// Inserts each incoming metadata row, encrypting its first value when the row is
		/// encrypted. All of it runs inside one transaction.
		/// </summary>
		private Canal AgregarCanalMetadata(Canal pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
		{
			DbTransaction dbTransaction = null;
			UtilesConexion.OpenConnection(mContexto);
			UtilesConexion.BeginTransaction(mContexto, ref dbTransaction);

			try
			{
				//Transaccion alcanza para todos los context
				LoadAssemblyLock();
				mContexto.Database.UseTransaction(dbTransaction);

				Canal pCanal = null;

				foreach (CanalMetadata canalMetadata in pObjeto.CanalMetadata)
				{
					// The channel is taken from the first item, even if that item is skipped
					// below. So with two items where the first fails the type check, the method
					// still returns the first item's channel.
					if (pCanal == null) pCanal = mContexto.Canal.Find(canalMetadata.IdCanal);

					if (canalMetadata.Encriptado && canalMetadata.Tipo != "string")
					{
						pValidaciones.Add(new Tuple<string, Exception>(ConstantesCanal.GetDescripcion(46), null));
						continue;
					}

					//Datos encriptados
					if (canalMetadata.Encriptado && canalMetadata.CanalMetadataValor.Count > 0)
					{
						CEncriptador cEncriptador = new CEncriptador();
						// Only the first value is encrypted, and it is encrypted in place on the
						// caller's object before Add, so the plaintext is never stored.
						canalMetadata.CanalMetadataValor.First().Valor = cEncriptador.Encrypt(canalMetadata.CanalMetadataValor.First().Valor);
					}

					{
						mContexto.CanalMetadata.Add(canalMetadata);

						CargarDatosEntidadADiccionario(new Canal(), Metodos.Update, pDiccionario, pPrograma);
						try
						{
							mAssemblyLock.SaveChanges(mContexto);
						}
						catch (PsigException ex)
						{
							// Here the error text comes from the metadata constants, not from the
							// channel constants.
							throw new PsigException(ConstantesCanalMetadata.GetDescripcion(ex.Codigo), ex, ex.Codigo);
						}
					}
				}

				if (pValidaciones.Count == 0)
				{
					dbTransaction.Commit();
				}

				return pCanal;
			}
			catch (ArgumentNullException ex)
			{
				dbTransaction.Rollback();
				throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
			}
			catch (OptimisticConcurrencyException ex)
			{
				dbTransaction.Rollback();
				int parametro = 121;
				throw new PsigException(Constantes.GetDescripcion(parametro), ex, parametro);
			}
			catch (PsigException ex)
			{
				dbTransaction.Rollback();
				throw ex;
			}
			catch (System.Exception ex)
			{
				dbTransaction.Rollback();
				throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
			}
			finally
			{
				mContexto.Database.Connection.Close();
			}
		}

		/// <summary>
		/// Updates the channel's own columns under a row lock, using the version check kept in
		/// VersionFila. It runs without an explicit transaction. It returns pObjeto whether or not
		/// the update happened; success or failure shows only in pValidaciones.
		/// </summary>
		private Canal CanalModificar(Canal pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
		{
			Canal canalv1 = null;
			UtilesConexion.OpenConnection(mContexto);
			try
			{
				Canal canalLock;
				LoadAssemblyLock();
				RetornoNegocio resultadoBlock = mAssemblyLock.EjecutarSentenciaLock<Canal>(mContexto, new string[] { "IdCanal" }, new object[] { pObjeto.IdCanal }, out canalLock);
				if (resultadoBlock.Codigo == 0)
				{
					mContexto.Canal.Attach(canalLock);

					// EqualsVersionFila compares row versions. On a match, pObjeto's version is
					// incremented and all of its scalar values are copied onto the tracked row.
					// For example, if both are at version 3, the row is saved as 4. On a mismatch,
					// message 9 is recorded.
					if (canalLock.EqualsVersionFila(pObjeto))
					{
						pObjeto.VersionFila++;
						mContexto.Entry(canalLock).CurrentValues.SetValues(pObjeto);

                        canalv1 = canalLock;

						CargarDatosEntidadADiccionario(canalv1, Metodos.Update, pDiccionario, pPrograma);
						try
						{
							mAssemblyLock.SaveChanges(mContexto);
						}
						catch (PsigException ex)
						{
							throw new PsigException(ConstantesCanal.GetDescripcion(ex.Codigo), ex, ex.Codigo);
						}
					}
					else
					{
						pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
					}
				}
				else
				{
					pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion((int)resultadoBlock.Codigo), resultadoBlock.ExcepcionPsig));
				}

				return pObjeto;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
			}
			catch (OptimisticConcurrencyException ex)
			{
				int parametro = 121;
				throw new PsigException(Constantes.GetDescripcion(parametro), ex, parametro);
			}
			catch (PsigException ex)
			{
				throw ex;
			}
			catch (System.Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
			}
			finally
			{
				mContexto.Database.Connection.Close();
			}
		}

		/// <summary>
		/// Deletes a channel under a row lock, in this order: company links, then each metadata row
		/// with its values and history, then the channel itself. It refuses if any generated
		/// message refers to the channel. It returns a snapshot of the channel, or null when the
		/// lock failed.
		/// </summary>
		protected override Canal DoDelete(Canal pObjeto, List<Tuple<string, Exception>> pValidaciones)
		{
			Canal canal = null;
			UtilesConexion.OpenConnection(mContexto);
			
			try
			{
				Canal canalLock;
				LoadAssemblyLock();

				RetornoNegocio resultadoBlock = mAssemblyLock.EjecutarSentenciaLock<Canal>(mContexto, new string[] { "IdCanal" }, new object[] { pObjeto.IdCanal }, out canalLock);

				if (resultadoBlock.Codigo == 0)
				{
                    // The snapshot is built before anything is removed. Its CanalMetadata and
                    // CanalEmpresa properties point at the locked entity's own collections; they
                    // are not copies.
                    canal = new Canal
                    {
                        CanalMetadata = canalLock.CanalMetadata,
                        Codigo = canalLock.Codigo,
                        Descripcion = canalLock.Descripcion,
                        IdCanal = canalLock.IdCanal,
                        CanalEmpresa = canalLock.CanalEmpresa
                    };


                    // The delete is refused before anything is attached or removed, with the text
                    // taken from the resource entry Error_EliminarCanal and code 204.
                    if (mContexto.MensajeGenerado.Any(c => c.IdCanal == canalLock.IdCanal))
                        throw new PsigException(new ResourceManager(typeof(Recursos.Mensajes)).GetString("Error_EliminarCanal"), null, 204);

                    mContexto.Canal.Attach(canalLock);

					//Primero elimino las relaciones con las empresas
					int cantidadMetadata = canalLock.CanalMetadata.Count();

					// The company links are removed and saved first, before any metadata is
					// touched.
					foreach (var canalEmpresa in mContexto.CanalEmpresa.Where(c => c.IdCanal == canalLock.IdCanal).ToList())
					{
						mContexto.CanalEmpresa.Remove(canalEmpresa);
					}
					mAssemblyLock.SaveChanges(mContexto);


					//Elimino la metadata. Pueden existir varias instancias de la misma metadata para un canal
					for (int i = 0; i < cantidadMetadata; i++)
					{
						mContexto.CanalMetadata.Attach(canalLock.CanalMetadata.ToList()[0]);

						// The value count is captured once, before its loop, because each removal
						// can shrink the collection that the loop reads from.
						int q = canalLock.CanalMetadata.ToList()[0].CanalMetadataValor.Count;
						if (canalLock.CanalMetadata.ToList()[0].CanalMetadataValor.Count > 0)
						{
							for (int j = 0; j < q; j++)
							{
								mContexto.CanalMetadataValor.Remove(canalLock.CanalMetadata.ToList()[0].CanalMetadataValor.ToList()[0]);
							}
						}
						
						if (canalLock.CanalMetadata.ToList()[0].CanalMetadataHistorial.Count > 0)
						{
							for (int j = 0; j < canalLock.CanalMetadata.ToList()[0].CanalMetadataHistorial.Count; j++)
							{
								mContexto.CanalMetadataHistorial.Remove(canalLock.CanalMetadata.ToList()[0].CanalMetadataHistorial.ToList()[0]);
							}
						}

						// Values and history are saved before their metadata row is removed, and
						// the removal is then saved separately.
						mAssemblyLock.SaveChanges(mContexto);
						mContexto.CanalMetadata.Remove(canalLock.CanalMetadata.ToList()[0]);
						mAssemblyLock.SaveChanges(mContexto);
					}

					try
					{
						mContexto.Canal.Remove(canalLock);
						mAssemblyLock.SaveChanges(mContexto);
					}
					catch (PsigException ex)
					{
						// This message is formatted from description 355 with description 401
						// inserted into it, and it keeps the code of the original error.
						throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(401)), ex, ex.Codigo);
					}

				}
				else
				{
					pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion((int)resultadoBlock.Codigo), resultadoBlock.ExcepcionPsig));
				}

				return canal;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
			}
			catch (OptimisticConcurrencyException ex)
			{
				int parametro = 121;
				throw new PsigException(Constantes.GetDescripcion(parametro), ex, parametro);
			}
			catch (PsigException ex)
			{
				throw ex;
			}
			catch (System.Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
			}
			finally
			{
				mContexto.Database.Connection.Close();
			}
		}

		/// <summary>
		///     Retorna la lista con todas las implementaciones de canal.
		/// </summary>
		/// <returns>Lista de implementaciones de canal.</returns>
		public List<object> GetEnumerableImplementacionCanal(Action<string, IManejadorCanal, List<object>> pMetodo = null)
		{
			List<object> lista = new List<object>();

			Type type = typeof(IManejadorCanal);

			List<ClassInformation> list = UtilesGenerales.UtilesGral.GetImplementsOfInterface("ManejadorCanal", type);
			foreach (ClassInformation cl in list)
			{
				string fullClassName = UtilesGenerales.UtilesGral.GetFullClassName(cl);
				IManejadorCanal canal = (IManejadorCanal)UtilesGenerales.UtilesGral.CreateInstance(fullClassName);
				if (pMetodo == null)
				{
					lista.Add(new { className = fullClassName, nombre = canal.GetNombreImplementacionMensaje() });
				}
				else
				{
					pMetodo(fullClassName, canal, lista);
				}
			}

			return lista;
		}

		/// <summary>
		/// Its signature matches the pMetodo callback. Passing it to
		/// GetEnumerableImplementacionCanal limits the list to implementations where
		/// SoyImplementacionCorreo returns true.
		/// </summary>
		public static void AddCanalEmail(string pFullClassName, IManejadorCanal pImanejadorCanal, List<object> pList)
		{
			if (pImanejadorCanal.SoyImplementacionCorreo())
			{
				pList.Add(new { className = pFullClassName, nombre = pImanejadorCanal.GetNombreImplementacionMensaje() });
			}
		}

		public string GetPkCanal(Canal pCanal)
		{
			// The key is read from the ObjectStateManager entry, so pCanal must be tracked by this
			// context. GetObjectStateEntry throws for an entity that the context does not track.
			return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pCanal));
		}

		public string GetPkCanalMetadataValor(CanalMetadataValor pCanalMetadataValor)
		{
			// The same rule applies here: the value must be tracked by this context's
			// ObjectStateManager, or the lookup throws.
			return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pCanalMetadataValor));
		}
		#endregion
	}
}
