using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesEF;
using PSIGDatos;
using DALUtils;

namespace SevenAuthComponente
{
    public partial class ComponenteUsuario : EntidadesBase<SevenDatos.Usuario>, IDisposable
    {
        /// <summary>
        /// Returns EsValido (allowed or not) and ValorDeterminado (whether an exact row for this
        /// value decided the answer). Any failure is rethrown as a PsigException carrying the
        /// security-permission error description. This includes a company id that does not exist,
        /// which makes GetContextoEmpresa throw.
        /// </summary>
        public TipoRetornoNegocio.RetornoValidarPermiso UsuarioValidarPermisoDato(long idUsuario, long pIdEmpresa, string pCodigoEntidad, int pIndice, string pDato)
        {
            TipoRetornoNegocio.RetornoValidarPermiso retorno = new TipoRetornoNegocio.RetornoValidarPermiso();
            // These defaults are the answer for a system user, for whom every query below is
            // skipped.
            retorno.EsValido = true;
            retorno.ValorDeterminado = true;
            try
            {
                if (!SoyUsuarioSystem(UsuarioGet(idUsuario)))
                {
                    // The company context is rebuilt only when the company differs from the last
                    // one loaded, so repeated checks for the same company reuse one context.
                    if (mIdEmpresaPermiso != pIdEmpresa)
                    {
                        this.GetContextoEmpresa(pIdEmpresa);
                    }
                    // A null company context means the company does not have TrabajaEnSeven set,
                    // so permissions are read from the central table, which needs an IdEmpresa
                    // filter.
                    if (mContextoEmpresa == null)
                    {
                        var unPermisoExplotado = (from pde in mContexto.PermisoDatoExplotado
                                                  where
                                                  pde.IdUsuario == idUsuario
                                                  && pde.IdEmpresa == pIdEmpresa
                                                  && pde.EntidadCodigo == pCodigoEntidad
                                                  && pde.IndiceAccion == pIndice
                                                  && pde.Valor == pDato
                                                  select pde).FirstOrDefault();

                        if (unPermisoExplotado == null)
                        {
                            retorno.EsValido = this.GetBufferCriterioDato(idUsuario, pIdEmpresa, pCodigoEntidad, pIndice);
                            retorno.ValorDeterminado = false;
                        }
                        else
                        {
                            // An exact row decides by its own flag, which may be false, so a
                            // matching row can also deny access.
                            retorno.EsValido = unPermisoExplotado.CriterioAuthPositivo;
                        }
                    }

                    else
                    {

                        // The per-company database holds only that company's rows, so no company
                        // filter is applied here.
                        var unPermisoExplotado = (from pde in mContextoEmpresa.permisodatoexplotado
                                                  where
                                                  pde.idusuario == idUsuario
                                                  && pde.entidadcodigo == pCodigoEntidad
                                                  && pde.indiceaccion == pIndice
                                                  && pde.valor == pDato
                                                  select pde).FirstOrDefault();

                        if (unPermisoExplotado == null)
                        {
                            retorno.EsValido = this.GetBufferCriterioDatoEnEmpresa(idUsuario, pIdEmpresa, pCodigoEntidad, pIndice);
                            retorno.ValorDeterminado = false;
                        }
                        else
                        {
                            retorno.EsValido = unPermisoExplotado.criterioauthpositivo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new UtilesGenerales.Excepciones.PsigException(UtilesGenerales.Constantes.GetDescripcion((int)UtilesGenerales.ConstantesExcepcionesPSIG.ERROR_PERMISO_NEGOCIO_SEGURIDAD), ex, (int)UtilesGenerales.ConstantesExcepcionesPSIG.EXCEPCION_GENERICA);
            }
            return retorno;
        }

        /// <summary>
        /// Disposes any previous company context, then loads the company from the central context;
        /// First throws if the id does not exist. mIdEmpresaPermiso records the id so callers can
        /// skip reloading. Companies with TrabajaEnSeven get a context built by ConnectionFactory
        /// from the central context. For other companies mContextoEmpresa is set to null, which
        /// tells callers to query the central table instead.
        /// </summary>
        private void GetContextoEmpresa(long pIdEmpresa)
        {
            if (mContextoEmpresa != null)
            {
                mContextoEmpresa.Dispose();
            }
            Empresa unaEmpresa = (from em in mContexto.Empresa where em.IdEmpresa == pIdEmpresa select em).First();
            mIdEmpresaPermiso = pIdEmpresa;
            if (unaEmpresa.TrabajaEnSeven)
            {
                ConnectionFactory cF = new ConnectionFactory(mContexto);
                mContextoEmpresa = (PsigEntities)cF.GetContext(unaEmpresa);
            }
            else
            {
                mContextoEmpresa = null;
            }
        }

        private bool GetBufferCriterioDatoEnEmpresa(long pIdUsuario, long pIdEmpresa, string pEntidadCodigo, string pAccion)
        {
            // Switching company discards the whole cache, so entries of the previous company are
            // dropped rather than kept alongside the new ones.
            if (mIdEmpresaPermisoDato != pIdEmpresa)
            {
                this.ListaBufferCriterioDato = new List<BufferCriterioDato>();
                mIdEmpresaPermisoDato = pIdEmpresa;
            }
            bool retorno;
            // The cache key is user, company, entity and action name; the permission value is not
            // part of it.
            var criterio = (from bcd in ListaBufferCriterioDato
                            where bcd.BuffIdUsuario == pIdUsuario && bcd.BuffIdEmpresa == pIdEmpresa && bcd.BuffEntidadCodigo == pEntidadCodigo && bcd.BuffAccion == pAccion
                            select bcd).FirstOrDefault();
            if (criterio == null)
            {
                var permiso = (from pde in mContextoEmpresa.permisodatoexplotado
                               where
                               pde.idusuario == pIdUsuario
                               && pde.entidadcodigo == pEntidadCodigo
                               && pde.accion == pAccion
                               && pde.valor == "$TODOS"
                               select pde).FirstOrDefault();
                if (permiso != null)
                {
                    retorno = permiso.criterioauthpositivo;
                }
                else
                {
                    var permisoTodos = (from pde in mContextoEmpresa.permisodatoexplotado
                                        where
                                        pde.idusuario == pIdUsuario
                                        && pde.entidadcodigo == "$AUSENCIA"
                                        && pde.accion == "$AUSENCIA"
                                        && pde.valor == "$AUSENCIA"
                                        select pde).FirstOrDefault();
                    if (permisoTodos != null)
                    {
                        retorno = permisoTodos.criterioauthpositivo;
                    }
                    else
                    {
                        // With neither a wildcard row nor a default row, access is denied.
                        retorno = false;
                    }
                }
                // The computed answer is cached, denials included, so later calls for the same
                // user, company, entity and action skip both queries.
                BufferCriterioDato buffCriterioDato = new BufferCriterioDato();
                buffCriterioDato.BuffIdUsuario = pIdUsuario;
                buffCriterioDato.BuffIdEmpresa = pIdEmpresa;
                buffCriterioDato.BuffEntidadCodigo = pEntidadCodigo;
                buffCriterioDato.BuffAccion = pAccion;
                buffCriterioDato.BuffCriterioDato = retorno;

                this.ListaBufferCriterioDato.Add(buffCriterioDato);
            }
            else
            {
                retorno = criterio.BuffCriterioDato;
            }
            return retorno;
        }

        /// <summary>
        /// Same fallback order as the name-keyed company variant, but it reads the central table
        /// and so also filters every query by IdEmpresa.
        /// </summary>
        private bool GetBufferCriterioDato(long pIdUsuario, long pIdEmpresa, string pEntidadCodigo, string pAccion)
        {
            if (mIdEmpresaPermisoDato != pIdEmpresa)
            {
                this.ListaBufferCriterioDato = new List<BufferCriterioDato>();
                mIdEmpresaPermisoDato = pIdEmpresa;
            }
            bool retorno;
            var criterio = (from bcd in ListaBufferCriterioDato
                            where bcd.BuffIdUsuario == pIdUsuario && bcd.BuffIdEmpresa == pIdEmpresa && bcd.BuffEntidadCodigo == pEntidadCodigo && bcd.BuffAccion == pAccion
                            select bcd).FirstOrDefault();
            if (criterio == null)
            {
                var permiso = (from pde in mContexto.PermisoDatoExplotado
                               where
                               pde.IdUsuario == pIdUsuario
                               && pde.IdEmpresa == pIdEmpresa
                               && pde.EntidadCodigo == pEntidadCodigo
                               && pde.Accion == pAccion
                               && pde.Valor == "$TODOS"
                               select pde).FirstOrDefault();
                if (permiso != null)
                {
                    retorno = permiso.CriterioAuthPositivo;
                }
                else
                {
                    // The $AUSENCIA row ignores entity and action and serves as the user's default
                    // answer for this company.
                    var permisoTodos = (from pde in mContexto.PermisoDatoExplotado
                                        where
                                        pde.IdUsuario == pIdUsuario
                                        && pde.IdEmpresa == pIdEmpresa
                                        && pde.EntidadCodigo == "$AUSENCIA"
                                        && pde.Accion == "$AUSENCIA"
                                        && pde.Valor == "$AUSENCIA"
                                        select pde).FirstOrDefault();
                    if (permisoTodos != null)
                    {
                        retorno = permisoTodos.CriterioAuthPositivo;
                    }
                    else
                    {
                        retorno = false;
                    }
                }
                BufferCriterioDato buffCriterioDato = new BufferCriterioDato();
                buffCriterioDato.BuffIdUsuario = pIdUsuario;
                buffCriterioDato.BuffIdEmpresa = pIdEmpresa;
                buffCriterioDato.BuffEntidadCodigo = pEntidadCodigo;
                buffCriterioDato.BuffAccion = pAccion;
                buffCriterioDato.BuffCriterioDato = retorno;

                this.ListaBufferCriterioDato.Add(buffCriterioDato);
            }
            else
            {
                retorno = criterio.BuffCriterioDato;
            }
            return retorno;
        }

        /// <summary>
        /// Fallback used by UsuarioValidarPermisoDato when the company context exists and no exact
        /// row matched, keyed by action index. The wildcard query matches on indiceaccion, while
        /// the default row is still matched by the accion column holding $AUSENCIA.
        /// </summary>
        private bool GetBufferCriterioDatoEnEmpresa(long pIdUsuario, long pIdEmpresa, string pEntidadCodigo, int pIndiceAccion)
        {
            // The index and name overloads share this list and the mIdEmpresaPermisoDato marker,
            // so a company switch in any of them clears entries made by all of them.
            if (mIdEmpresaPermisoDato != pIdEmpresa)
            {
                this.ListaBufferCriterioDato = new List<BufferCriterioDato>();
                mIdEmpresaPermisoDato = pIdEmpresa;
            }
            bool retorno;
            var criterio = (from bcd in ListaBufferCriterioDato
                            where bcd.BuffIdUsuario == pIdUsuario && bcd.BuffIdEmpresa == pIdEmpresa && bcd.BuffEntidadCodigo == pEntidadCodigo && bcd.BuffIndiceAccion == pIndiceAccion
                            select bcd).FirstOrDefault();
            if (criterio == null)
            {
                var permiso = (from pde in mContextoEmpresa.permisodatoexplotado
                               where
                               pde.idusuario == pIdUsuario
                               && pde.entidadcodigo == pEntidadCodigo
                               && pde.indiceaccion == pIndiceAccion
                               && pde.valor == "$TODOS"
                               select pde).FirstOrDefault();
                if (permiso != null)
                {
                    retorno = permiso.criterioauthpositivo;
                }
                else
                {
                    var permisoTodos = (from pde in mContextoEmpresa.permisodatoexplotado
                                        where
                                        pde.idusuario == pIdUsuario
                                        && pde.entidadcodigo == "$AUSENCIA"
                                        && pde.accion == "$AUSENCIA"
                                        && pde.valor == "$AUSENCIA"
                                        select pde).FirstOrDefault();
                    if (permisoTodos != null)
                    {
                        retorno = permisoTodos.criterioauthpositivo;
                    }
                    else
                    {
                        retorno = false;
                    }
                }
                BufferCriterioDato buffCriterioDato = new BufferCriterioDato();
                buffCriterioDato.BuffIdUsuario = pIdUsuario;
                buffCriterioDato.BuffIdEmpresa = pIdEmpresa;
                buffCriterioDato.BuffEntidadCodigo = pEntidadCodigo;
                // Only the index is stored, so BuffAccion stays null on entries created here.
                buffCriterioDato.BuffIndiceAccion = pIndiceAccion;
                buffCriterioDato.BuffCriterioDato = retorno;

                this.ListaBufferCriterioDato.Add(buffCriterioDato);
            }
            else
            {
                retorno = criterio.BuffCriterioDato;
            }
            return retorno;
        }

        /// <summary>
        /// Central-table fallback keyed by action index, used when the company has no context of
        /// its own. Every query filters by IdEmpresa because the central table holds rows for all
        /// companies.
        /// </summary>
        private bool GetBufferCriterioDato(long pIdUsuario, long pIdEmpresa, string pEntidadCodigo, int pIndiceAccion)
        {
            if (mIdEmpresaPermisoDato != pIdEmpresa)
            {
                this.ListaBufferCriterioDato = new List<BufferCriterioDato>();
                mIdEmpresaPermisoDato = pIdEmpresa;
            }
            bool retorno;
            var criterio = (from bcd in ListaBufferCriterioDato
                            where bcd.BuffIdUsuario == pIdUsuario && bcd.BuffIdEmpresa == pIdEmpresa && bcd.BuffEntidadCodigo == pEntidadCodigo && bcd.BuffIndiceAccion == pIndiceAccion
                            select bcd).FirstOrDefault();
            if (criterio == null)
            {
                var permiso = (from pde in mContexto.PermisoDatoExplotado
                               where
                               pde.IdUsuario == pIdUsuario
                               && pde.IdEmpresa == pIdEmpresa
                               && pde.EntidadCodigo == pEntidadCodigo
                               && pde.IndiceAccion == pIndiceAccion
                               && pde.Valor == "$TODOS"
                               select pde).FirstOrDefault();
                if (permiso != null)
                {
                    retorno = permiso.CriterioAuthPositivo;
                }
                else
                {
                    var permisoTodos = (from pde in mContexto.PermisoDatoExplotado
                                        where
                                        pde.IdUsuario == pIdUsuario
                                        && pde.IdEmpresa == pIdEmpresa
                                        && pde.EntidadCodigo == "$AUSENCIA"
                                        && pde.Accion == "$AUSENCIA"
                                        && pde.Valor == "$AUSENCIA"
                                        select pde).FirstOrDefault();
                    if (permisoTodos != null)
                    {
                        retorno = permisoTodos.CriterioAuthPositivo;
                    }
                    else
                    {
                        retorno = false;
                    }
                }
                BufferCriterioDato buffCriterioDato = new BufferCriterioDato();
                buffCriterioDato.BuffIdUsuario = pIdUsuario;
                buffCriterioDato.BuffIdEmpresa = pIdEmpresa;
                buffCriterioDato.BuffEntidadCodigo = pEntidadCodigo;
                buffCriterioDato.BuffIndiceAccion = pIndiceAccion;
                buffCriterioDato.BuffCriterioDato = retorno;

                this.ListaBufferCriterioDato.Add(buffCriterioDato);
            }
            else
            {
                retorno = criterio.BuffCriterioDato;
            }
            return retorno;
        }


        private bool GetBufferCriterioAccionSistema(long pIdUsuario, long pIdEmpresa, string pControladorPsig, string pAccionPsig)
        {
            // Uses its own company marker and list, separate from the data-permission cache, so
            // switching company here does not clear data-permission entries.
            if (mIdEmpresaPermisoAccion != pIdEmpresa)
            {
                this.ListaBufferCriterioAccionSistema = new List<BufferCriterioAccionSistema>();
                mIdEmpresaPermisoAccion = pIdEmpresa;
            }
            bool retorno;
            var criterio = (from bcd in ListaBufferCriterioAccionSistema
                            where bcd.BuffIdUsuario == pIdUsuario && bcd.BuffIdEmpresa == pIdEmpresa && bcd.BuffControladorPsig == pControladorPsig && bcd.BuffAccionPsig == pAccionPsig
                            select bcd).FirstOrDefault();

            if (criterio == null)
            {
                var permiso = (from pa in mContexto.PermisoAccionSistemaExplotado
                               where
                               pa.IdUsuario == pIdUsuario
                               && pa.IdEmpresa == pIdEmpresa
                               && pa.ControladorPsig == "$TODOS"
                               && pa.AccionPsig == "$TODOS"
                               select pa).FirstOrDefault();
                if (permiso != null)
                {
                    retorno = permiso.CriterioAuthAccionSistema;
                }
                else
                {
                    var permisoTodos = (from pa in mContexto.PermisoAccionSistemaExplotado
                                        where
                                        pa.IdUsuario == pIdUsuario
                                        && pa.IdEmpresa == pIdEmpresa
                                        && pa.ControladorPsig == "$AUSENCIA"
                                        && pa.AccionPsig == "$AUSENCIA"
                                        select pa).FirstOrDefault();
                    if (permisoTodos != null)
                    {
                        retorno = permisoTodos.CriterioAuthAccionSistema;
                    }
                    else
                    {
                        retorno = false;
                    }
                }
                BufferCriterioAccionSistema buffCriterioDato = new BufferCriterioAccionSistema();
                buffCriterioDato.BuffIdUsuario = pIdUsuario;
                buffCriterioDato.BuffIdEmpresa = pIdEmpresa;
                buffCriterioDato.BuffControladorPsig = pControladorPsig;
                buffCriterioDato.BuffAccionPsig = pAccionPsig;
                buffCriterioDato.BuffCriterioAccion = retorno;

                this.ListaBufferCriterioAccionSistema.Add(buffCriterioDato);
            }
            else
            {
                retorno = criterio.BuffCriterioAccion;
            }
            return retorno;
        }
        /// <summary>
        /// Same decision as GetBufferCriterioAccionSistema but against the company context, so no
        /// company filter is applied. mContextoEmpresa must already be loaded for this company, and
        /// the flag read is criterioauthaccion.
        /// </summary>
        private bool GetBufferCriterioAccionSistemaEnEmpresa(long pIdUsuario, long pIdEmpresa, string pControlador, string pAccion)
        {
            if (mIdEmpresaPermisoAccion != pIdEmpresa)
            {
                this.ListaBufferCriterioAccionSistema = new List<BufferCriterioAccionSistema>();
                mIdEmpresaPermisoAccion = pIdEmpresa;
            }
            bool retorno;
            var criterio = (from bcd in ListaBufferCriterioAccionSistema
                            where bcd.BuffIdUsuario == pIdUsuario && bcd.BuffIdEmpresa == pIdEmpresa && bcd.BuffControladorPsig == pControlador && bcd.BuffAccionPsig == pAccion
                            select bcd).FirstOrDefault();

            if (criterio == null)
            {
                var permiso = (from pa in mContextoEmpresa.permisoaccionsistemaexplotado
                               where
                               pa.idusuario == pIdUsuario
                               && pa.controladorpsig == "$TODOS"
                               && pa.accionpsig == "$TODOS"
                               select pa).FirstOrDefault();
                if (permiso != null)
                {
                    retorno = permiso.criterioauthaccion;
                }
                else
                {
                    var permisoTodos = (from pa in mContextoEmpresa.permisoaccionsistemaexplotado
                                        where
                                        pa.idusuario == pIdUsuario
                                        && pa.controladorpsig == "$AUSENCIA"
                                        && pa.accionpsig == "$AUSENCIA"
                                        select pa).FirstOrDefault();
                    if (permisoTodos != null)
                    {
                        retorno = permisoTodos.criterioauthaccion;
                    }
                    else
                    {
                        retorno = false;
                    }
                }
                BufferCriterioAccionSistema buffCriterioDato = new BufferCriterioAccionSistema();
                buffCriterioDato.BuffIdUsuario = pIdUsuario;
                buffCriterioDato.BuffIdEmpresa = pIdEmpresa;
                buffCriterioDato.BuffControladorPsig = pControlador;
                buffCriterioDato.BuffAccionPsig = pAccion;
                buffCriterioDato.BuffCriterioAccion = retorno;

                this.ListaBufferCriterioAccionSistema.Add(buffCriterioDato);
            }
            else
            {
                retorno = criterio.BuffCriterioAccion;
            }
            return retorno;
        }

        /// <summary>
        /// Builds the companies a user can reach, each with its connection attributes as (name,
        /// value) pairs. System users get every company; other users get only companies linked to
        /// them through EmpresaUsuario. An ArgumentNullException becomes an object-not-found
        /// PsigException, a PsigException passes through, and anything else becomes a generic
        /// PsigException.
        /// </summary>
        public TipoRetornoNegocio.RetornoEmpresasExcel GetEmpresasDeUsuarioExcel(string pUsuario)
        {
            try
            {
                TipoRetornoNegocio.RetornoEmpresasExcel retorno = new TipoRetornoNegocio.RetornoEmpresasExcel();
                SevenDatos.Usuario unUsuario = this.UsuarioGet(pUsuario);
                retorno.IdUsuario = unUsuario.IdUsuario;
                TipoRetornoNegocio.EmpresaExcel unaEmpresaExcel;
                if (SoyUsuarioSystem(unUsuario))
                {
                    // ToList runs the company query once; the loop then reads each company's
                    // connection-attribute navigation from the loaded list.
                    foreach (var unaEmpresa in mContexto.Empresa.ToList())
                    {
                        unaEmpresaExcel = new TipoRetornoNegocio.EmpresaExcel();
                        unaEmpresaExcel.IdEmpresa = unaEmpresa.IdEmpresa;
                        unaEmpresaExcel.Descripcion = unaEmpresa.Descripcion;
                        foreach (var atrConec in unaEmpresa.EmpresaAtributosConexion)
                        {
                            unaEmpresaExcel.AtributosConexion.Add(new Tuple<string, string>(atrConec.AtributosConexion.Nombre, atrConec.Valor));
                        }
                        retorno.ListaEmpresas.Add(unaEmpresaExcel);
                    }
                }
                else
                {
                    foreach (var unaRelacionEmpresaUsuario in unUsuario.EmpresaUsuario.ToList())
                    {
                        unaEmpresaExcel = new TipoRetornoNegocio.EmpresaExcel();
                        unaEmpresaExcel.IdEmpresa = unaRelacionEmpresaUsuario.IdEmpresa;
                        unaEmpresaExcel.Descripcion = unaRelacionEmpresaUsuario.Empresa.Descripcion;
                        foreach (var atrConec in unaRelacionEmpresaUsuario.Empresa.EmpresaAtributosConexion)
                        {
                            unaEmpresaExcel.AtributosConexion.Add(new Tuple<string, string>(atrConec.AtributosConexion.Nombre, atrConec.Valor));
                        }
                        retorno.ListaEmpresas.Add(unaEmpresaExcel);
                    }
                }
                return retorno;
            }
            catch (ArgumentNullException ex)
            {
                throw new UtilesGenerales.Excepciones.PsigException(UtilesGenerales.Constantes.GetDescripcion((int)UtilesGenerales.ConstantesExcepcionesPSIG.NO_EXISTE_OBJETO), ex, (int)UtilesGenerales.ConstantesExcepcionesPSIG.OBJETO_NO_ENCONTRADO);
            }
            catch (UtilesGenerales.Excepciones.PsigException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new UtilesGenerales.Excepciones.PsigException(UtilesGenerales.Constantes.GetDescripcion((int)UtilesGenerales.ConstantesExcepcionesPSIG.NO_EXISTE_OBJETO), ex, (int)UtilesGenerales.ConstantesExcepcionesPSIG.EXCEPCION_GENERICA);
            }
        }
        /// <summary>
        /// Lists every company with its connection attributes without checking any user. IdUsuario
        /// is set to 0 because no user is involved. Exceptions are mapped the same way as in
        /// GetEmpresasDeUsuarioExcel.
        /// </summary>
        public TipoRetornoNegocio.RetornoEmpresasExcel GetEmpresasAtributosConexion()
        {
            try
            {
                TipoRetornoNegocio.RetornoEmpresasExcel retorno = new TipoRetornoNegocio.RetornoEmpresasExcel();
                retorno.IdUsuario = 0;
                TipoRetornoNegocio.EmpresaExcel unaEmpresaExcel;

                foreach (var unaEmpresa in mContexto.Empresa.ToList())
                {
                    unaEmpresaExcel = new TipoRetornoNegocio.EmpresaExcel();
                    unaEmpresaExcel.IdEmpresa = unaEmpresa.IdEmpresa;
                    unaEmpresaExcel.Descripcion = unaEmpresa.Descripcion;
                    foreach (var atrConec in unaEmpresa.EmpresaAtributosConexion)
                    {
                        unaEmpresaExcel.AtributosConexion.Add(new Tuple<string, string>(atrConec.AtributosConexion.Nombre, atrConec.Valor));
                    }
                    retorno.ListaEmpresas.Add(unaEmpresaExcel);
                }
                return retorno;
            }
            catch (ArgumentNullException ex)
            {
                throw new UtilesGenerales.Excepciones.PsigException(UtilesGenerales.Constantes.GetDescripcion((int)UtilesGenerales.ConstantesExcepcionesPSIG.NO_EXISTE_OBJETO), ex, (int)UtilesGenerales.ConstantesExcepcionesPSIG.OBJETO_NO_ENCONTRADO);
            }
            catch (UtilesGenerales.Excepciones.PsigException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new UtilesGenerales.Excepciones.PsigException(UtilesGenerales.Constantes.GetDescripcion((int)UtilesGenerales.ConstantesExcepcionesPSIG.NO_EXISTE_OBJETO), ex, (int)UtilesGenerales.ConstantesExcepcionesPSIG.EXCEPCION_GENERICA);
            }
        }
        /// <summary>
        /// Builds a key string for a user entity from its state entry in mContexto. The entity must
        /// be tracked by that context, because GetObjectStateEntry throws InvalidOperationException
        /// otherwise.
        /// </summary>
        public string GetPkUsuario(SevenDatos.Usuario pUsuario)
        {
            return UtilesEF.UtilesEF.GetEntityKeys(((System.Data.Entity.Infrastructure.IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pUsuario));
        }
        /// <summary>
        /// Disposes the company context created in GetContextoEmpresa before letting the base class
        /// release the rest.
        /// </summary>
        public override void Dispose()
        {
            if (mContextoEmpresa != null)
            {
                mContextoEmpresa.Dispose();
            }
            base.Dispose();
        }
    }

    /// <summary>
    /// One cached data-permission fallback answer. Entries from the name overloads fill BuffAccion,
    /// entries from the index overloads fill BuffIndiceAccion, and BuffCriterioDato holds the
    /// allow/deny result.
    /// </summary>
    class BufferCriterioDato
    {
        internal long BuffIdUsuario { get; set; }
        internal long BuffIdEmpresa { get; set; }
        internal string BuffEntidadCodigo { get; set; }
        internal int BuffIndiceAccion { get; set; }
        internal string BuffAccion { get; set; }
        internal bool BuffCriterioDato { get; set; }
    }
    /// <summary>
    /// One cached system-action answer, keyed by user, company, controller and action, with
    /// BuffCriterioAccion as the allow/deny result.
    /// </summary>
    class BufferCriterioAccionSistema
    {
        internal long BuffIdUsuario { get; set; }
        internal long BuffIdEmpresa { get; set; }
        internal string BuffControladorPsig { get; set; }
        internal string BuffAccionPsig { get; set; }
        internal bool BuffCriterioAccion { get; set; }
    }
}
