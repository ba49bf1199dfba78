using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using System.Configuration;
using UtilesGenerales.Excepciones;
using UtilesGenerales;
using UtilesGenerales.Encriptar;
using System.Collections;
using GenericClases;
using System.Data.Entity;
using PsigInterfaces;
using SevenDatos;
using UtilesLogEntidad;
using SevenAuthComponente.Peltezo;
using SevenAuthComponente.PermisosExplotados;
using System.IO.Compression;
using System.Data.Common;
using System.Configuration.Assemblies;
using SevenUtilidades;

namespace SevenAuthComponente
{
    public partial class ComponenteUsuario : EntidadesBase<Usuario>, IDisposable
    {
        private Usuario UsuarioModificar(Usuario pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma, bool pCheckeoCorreoValido = true, bool pPuedoModificarSystem = false)
        {
            pObjeto.UsuarioPsig = pObjeto.UsuarioPsig.Trim();
            pObjeto.Email = pObjeto.Email.ToLower().Trim();
            DbTransaction transaction = null;

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                if (!pCheckeoCorreoValido || mEsPsig6 || Correo.IsValidEmail(pObjeto.Email))
                {
                    if (!Correo.IsValidEmail(pObjeto.UsuarioPsig))
                    {
                        this.LoadAssemblyLock();
                        mContexto.Database.UseTransaction(transaction);
                        String[] pParametros = { "IdUsuario" };
                        object[] pValores = { pObjeto.IdUsuario };
                        Usuario usu;
                        //Bloqueo el registro por seguridad
                        RetornoNegocio resPsig = mAssemblyLock.EjecutarSentenciaLock<Usuario>(mContexto, pParametros, pValores, out usu);
                        if (resPsig.Codigo == 0)
                        {//Se realiza el bloqueo de la fila en la transaccion. Bloqueo de nivel PSIG
                            if ((!pPuedoModificarSystem && SoyUsuarioSystem(usu)) || SoyUsuarioActu(usu))
                                throw new PsigException(ConstantesUsuario.GetDescripcion(49), null, 49);
                            mContexto.Usuario.Attach(usu);
                            if (usu.EqualsVersionFila(pObjeto))
                            {
                                if (String.IsNullOrWhiteSpace(pObjeto.Password))
                                {
                                    pObjeto.Password = usu.Password;
                                }
                                else
                                {
                                    pObjeto.Password = mEncriptar.Encrypt(pObjeto.Password);
                                }

                                pObjeto.VersionFila++;
                                //pengo el flag a false en todos, y lo vuelvo a true en el que manda el cliente por parametro
                                if (pObjeto.EmpresaUsuario != null && pObjeto.EmpresaUsuario.Count > 0)
                                {
                                    EmpresaUsuario empresaUsuarioPrincipal = pObjeto.EmpresaUsuario.Single();
                                    foreach (EmpresaUsuario empUsu in usu.EmpresaUsuario)
                                    {
                                        if (empUsu.IdEmpresa == empresaUsuarioPrincipal.IdEmpresa)
                                        {
                                            empUsu.EmpresaPrincipal = true;
                                        }
                                        else
                                        {
                                            empUsu.EmpresaPrincipal = false;
                                        }
                                    }
                                }
                                mContexto.Entry(usu).CurrentValues.SetValues(pObjeto);

                                CargarDatosEntidadADiccionario(usu, Metodos.Update, pDiccionario, pPrograma, Usuario == null ? pPrograma == "Change Password" || pPrograma == "Mostrar Matriz System" || pPrograma == "LogIn Usuario" ? usu.IdUsuario : (long?)null : Usuario.IdUsuario);

                                try
                                {
                                    mAssemblyLock.SaveChanges(mContexto);
                                }
                                catch (PsigException psigExSev7)
                                {
                                    throw new PsigException(ConstantesUsuario.GetDescripcion(psigExSev7.Codigo), psigExSev7, psigExSev7.Codigo);
                                }
                                transaction.Commit();
                            }
                            else
                            {
                                pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(9), null));
                            }
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resPsig.Codigo), resPsig.ExcepcionPsig));
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(8), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(302), null));
                }
                return pObjeto;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                if (ex is PsigException)
                {
                    throw ex;
                }
                else
                {
                    Int32 codigoError = 200;
                    if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                    {
                        codigoError = 121;
                    }
                    if (ex is System.ArgumentNullException)
                    {
                        codigoError = 204;
                    }
                    if (ex is System.NotSupportedException)
                    {
                        codigoError = 203;
                    }
                    if (ex is System.ObjectDisposedException)
                    {
                        codigoError = 202;
                    }
                    if (ex is System.InvalidOperationException)
                    {
                        codigoError = 201;
                    }

                    throw new PsigException(String.Format(Constantes.GetDescripcion(354), Constantes.GetDescripcion(400)), ex, codigoError);
                }
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        private Usuario UsuarioActivar(Usuario pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            DbTransaction transaction = null;

            try
            {
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref transaction);
                this.LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaction);
                String[] pParametros = { "UsuarioPsig" };
                object[] pValores = { pObjeto.UsuarioPsig };
                Usuario usu;
                //Bloqueo el registro por seguridad
                RetornoNegocio resPsig = mAssemblyLock.EjecutarSentenciaLock<Usuario>(mContexto, pParametros, pValores, out usu);
                if (resPsig.Codigo == 0)
                {//Se realiza el bloqueo de la fila en la transaccion. Bloqueo de nivel PSIG
                    if (usu != null)
                    {
                        mContexto.Usuario.Attach(usu);
                        switch (usu.EstadoRegistracion)
                        {
                            case 0:
                                Int32 minutos = Convert.ToInt32(ConfigurationManager.AppSettings["TiempoActivacion"]);
                                DateTime finValidezActivacion = usu.FechaRegistro.AddMinutes(minutos);
                                if (DateTime.Now <= finValidezActivacion)
                                {
                                    usu.EstadoRegistracion = 1;
                                    usu.Hash = null;
                                    CargarDatosEntidadADiccionario(usu, Metodos.Update, pDiccionario, pPrograma);
                                    try
                                    {
                                        mAssemblyLock.SaveChanges(mContexto);
                                    }
                                    catch (PsigException psigExSev8)
                                    {
                                        throw new PsigException(ConstantesUsuario.GetDescripcion(psigExSev8.Codigo), psigExSev8, psigExSev8.Codigo);
                                    }
                                    //Con esto desbloqueo el registro. SOLO SE HACE SI NO HAY ERROR
                                    transaction.Commit();
                                }
                                else
                                {
                                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(11), null));
                                    transaction.Rollback();
                                    mContexto.Entry(usu).State = System.Data.Entity.EntityState.Detached;
                                }
                                break;
                            case 1:
                                pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(10), null));
                                transaction.Rollback();
                                mContexto.Entry(usu).State = System.Data.Entity.EntityState.Detached;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(21), null));
                    }
                }
                else
                {
                    if (resPsig.Codigo == 3)
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(3), resPsig.ExcepcionPsig));
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(resPsig.Descripcion, resPsig.ExcepcionPsig));
                    }
                    transaction.Rollback();
                    if (usu != null)
                    {
                        mContexto.Entry(usu).State = System.Data.Entity.EntityState.Detached;
                    }
                }
                return pObjeto;
            }
            catch (System.ArgumentNullException argNullEx)
            {
                string mensajeErr = Constantes.GetDescripcion(359);
                transaction.Rollback();
                throw new PsigException(mensajeErr, argNullEx, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException dbEx)
            {
                string mensajeErr = Constantes.GetDescripcion(359);
                transaction.Rollback();
                throw new PsigException(mensajeErr, dbEx, 121);
            }
            catch (Exception ex)
            {
                string mensajeErr = Constantes.GetDescripcion(359);
                transaction.Rollback();
                throw new PsigException(mensajeErr, ex, 200);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        private Usuario UsuarioAsignarEmpresas(Usuario pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            if (pObjeto.EmpresaUsuario.Count == 0)
            {
                pValidaciones.Add(new Tuple<string, Exception>(ConstantesEmpresa.GetDescripcion(27), null));
                return pObjeto;
            }

            this.LoadAssemblyLock();
            DbTransaction transaction = null;
            string mensajeErr = String.Format(Constantes.GetDescripcion(353), Constantes.GetDescripcion(416));

            if (pObjeto != null)
            {
                foreach (EmpresaUsuario empresaUsuario in pObjeto.EmpresaUsuario)
                {
                    Empresa empresa = mContexto.Empresa.Where(e => e.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault<Empresa>();
                    try
                    {
                        string mensajeBloqueo = ManejoSemaforo.PuedoExplotar(empresa, mContexto, this.Usuario.IdUsuario, mAssemblyLock);
                        if (!String.IsNullOrWhiteSpace(mensajeBloqueo))
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(mensajeBloqueo, null));
                            foreach (Empresa tomada in pObjeto.EmpresaUsuario.TakeWhile(eu => eu != empresaUsuario).Select(eu => mContexto.Empresa.Find(eu.IdEmpresa)))
                                ManejoSemaforo.BorrarSemaforoExplotacion(tomada, mContexto, mAssemblyLock, pValidaciones, true, null, tomada.TrabajaEnSeven, mConnectionString);
                            return pObjeto;
                        }
                        mContexto.Entry(empresa).State = System.Data.Entity.EntityState.Detached;
                    }
                    catch (Exception ex)
                    {
                        foreach (Empresa tomada in pObjeto.EmpresaUsuario.TakeWhile(eu => eu != empresaUsuario).Select(eu => mContexto.Empresa.Find(eu.IdEmpresa)))
                            ManejoSemaforo.BorrarSemaforoExplotacion(tomada, mContexto, mAssemblyLock, pValidaciones, true, null, tomada.TrabajaEnSeven, mConnectionString);
                        throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
                    }
                }
            }
            else
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);
            }

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);

            Boolean[] flagsBorroSemaforos = new Boolean[pObjeto.EmpresaUsuario.Count];

            for (int i = 0; i < flagsBorroSemaforos.Length; i++)
            {
                flagsBorroSemaforos[i] = true;
            }
            PsigException excepcion = null;
            try
            {
                mContexto.Database.UseTransaction(transaction);
                Usuario usuarioActual = this.UsuarioGet(pObjeto.IdUsuario); //obtengo el usuario con las empresas asociadas
                if (usuarioActual != null)
                {
                    Int32 cont = 0;
                    List<Empresa> listaEmpresa = new List<Empresa>();
                    foreach (EmpresaUsuario empresaUsuario in pObjeto.EmpresaUsuario)
                    {
                        Empresa empresa = mContexto.Empresa.Where(e => e.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault<Empresa>();
                        if (empresa != null)
                        {
                            EmpresaUsuario empUsu = new EmpresaUsuario();
                            empUsu.Usuario = usuarioActual;
                            empUsu.Empresa = empresa;
                            empUsu.CriterioAnteAusencia = empresaUsuario.CriterioAnteAusencia;
                            empUsu.CriterioAnteContradiccion = empresaUsuario.CriterioAnteContradiccion;

                            if (usuarioActual.EmpresaUsuario.Count == 0 && cont == 0)
                                empUsu.EmpresaPrincipal = true;
                            else
                                empUsu.EmpresaPrincipal = false;

                            empUsu.ComAutoExec = empresaUsuario.ComAutoExec;
                            mContexto.EmpresaUsuario.Add(empUsu);
                            try
                            {
                                //No se especifica usuario para no escribir en log todo lo modificardo.
                                mAssemblyLock.SaveChanges(mContexto);
                                ComponenteEmpresaUsuario componEmpUsuario = new ComponenteEmpresaUsuario(mContexto);
                                componEmpUsuario.CargarDatosEntidadADiccionario(empUsu, EntidadesBase<EmpresaUsuario>.Metodos.Insert, pDiccionario, pPrograma);
                            }
                            catch (PsigException psigEx)
                            {
                                throw new PsigException(ConstantesEmpresaUsuario.GetDescripcion(psigEx.Codigo), psigEx, psigEx.Codigo);
                            }
                            listaEmpresa.Add(empresa);
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(String.Format(ConstantesEmpresa.GetDescripcion(3), cont + "º"), null));
                        }
                        cont++;
                    }
                    if (pValidaciones.Count == 0)
                        this.AltaPesosAusenciaDeUnUsuario(listaEmpresa, pObjeto.IdUsuario);//da de alta por cada empresa todos los pesos
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(3), null));
                }
                if (pValidaciones.Count == 0)
                {
                    transaction.Commit();
                    this.ImportoDatosBorroDatosSistema(pObjeto.EmpresaUsuario, flagsBorroSemaforos, pValidaciones);
                }
                return usuarioActual;
            }
            catch (System.ArgumentNullException argNullEx)
            {
                excepcion = new PsigException(mensajeErr, argNullEx, 204);
                transaction.Rollback();
                throw argNullEx;
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException dbEx)
            {
                Int32 codigo = 121;
                excepcion = new PsigException(mensajeErr, dbEx, codigo);
                transaction.Rollback();
                throw excepcion;
            }
            catch (PsigException psigEx)
            {
                excepcion = psigEx;
                transaction.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                excepcion = new PsigException(mensajeErr, ex, 200);
                transaction.Rollback();
                throw ex;
            }
            finally
            {
                Int32 idx = 0;
                foreach (EmpresaUsuario empresaUsuario in pObjeto.EmpresaUsuario)
                {
                    try
                    {
                        Empresa empresa = mContexto.Empresa.Where(e => e.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault<Empresa>();
                        ManejoSemaforo.BorrarSemaforoExplotacion(empresa, mContexto, mAssemblyLock, pValidaciones, flagsBorroSemaforos[idx], excepcion, empresa.TrabajaEnSeven, mConnectionString);
                        //Borro el semaforo dependiendo de si se envio a explotar o no.
                        idx++;
                    }
                    catch (PsigException psigEx)
                    {
                        excepcion = psigEx;
                    }
                }
                mContexto.Database.Connection.Close();
                if (excepcion != null)
                    throw excepcion;
            }
        }

        private void AltaPesosAusenciaDeUnUsuario(List<Empresa> pListaEmpresas, Int64 pIdUsuario)
        {
            PermisosUsuariosExplotados permUsuario = new PermisosUsuariosExplotados();
            try
            {
                permUsuario.AltaPesosAusenciaDeUnUsuario(mContexto, pListaEmpresas, pIdUsuario, mAssemblyLock);
            }
            catch (PsigException psigEx)
            {
                throw new PsigException(Constantes.GetDescripcion(33), psigEx, 33);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
            }
        }

        private void ImportoDatosBorroDatosSistema(ICollection<EmpresaUsuario> pListaEmpresaUsuario, Boolean[] pBorroSemaforo, List<Tuple<string, Exception>> pValidaciones)
        {//Intento importar las empresa y seteeotodas los indica de semaforo a true. Si encuentra un error lo evadira
            ICollection<EmpresaUsuario> listaEmpUsuarios = pListaEmpresaUsuario;
            Int32 contador = 0;
            foreach (EmpresaUsuario empresaUsuario in listaEmpUsuarios)
            {
                try
                {
                    Empresa empresa = mContexto.Empresa.Where(e => e.IdEmpresa == empresaUsuario.IdEmpresa).FirstOrDefault<Empresa>();
                    if (empresa.TrabajaEnSeven)
                    {
                        pBorroSemaforo[contador] = false;
                        Rutina rutina = new Rutina(empresa, mConnectionString);
                        Tuple<string, Exception> resultado = rutina.ExportarPermisosAEmpresa(this.mContexto, empresa.IdEmpresa, true, true);
                        if (resultado == null)
                        {
                            resultado = this.BorrarPermisosExplotados(empresa.IdEmpresa);
                            if (resultado != null)
                            {
                                pValidaciones.Add(resultado);
                            }
                            else
                            {
                                pBorroSemaforo[contador] = true;
                            }
                        }
                        else
                        {
                            pValidaciones.Add(resultado);
                        }
                    }
                    contador++;
                }
                catch (Exception ex)
                {
                    String mensajeErr = Recursos.Mensajes.Error_Importar;
                    pValidaciones.Add(new Tuple<string, Exception>(mensajeErr, ex));
                    contador++;
                }
            }
        }

        private Usuario UsuarioAsignarInstalaciones(Usuario pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            if (pObjeto.InstalacionUsuario.Count == 0)
            {
                pValidaciones.Add(new Tuple<string, Exception>(ConstantesInstalacion.GetDescripcion(27), null));
                return pObjeto;
            }

            this.LoadAssemblyLock();
            DbTransaction transaction = null;
            String mensajeErr = String.Format(Constantes.GetDescripcion(353), Constantes.GetDescripcion(416));

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);

            PsigException excepcion = null;
            ComponenteInstalacionUsuario componInstUsuario = null;
            try
            {
                mContexto.Database.UseTransaction(transaction);
                Usuario usuarioActual = this.UsuarioGet(pObjeto.IdUsuario); //obtengo el usuario con las empresas asociadas
                if (usuarioActual != null)
                {
                    Int32 cont = 0;
                    foreach (InstalacionUsuario instalacionUsuario in pObjeto.InstalacionUsuario)
                    {
                        Instalacion instalacion = mContexto.Instalacion.Where(e => e.IdInstalacion == instalacionUsuario.IdInstalacion).FirstOrDefault<Instalacion>();
                        if (instalacion != null)
                        {
                            InstalacionUsuario instUsu = new InstalacionUsuario();
                            instUsu.Usuario = usuarioActual;
                            instUsu.Instalacion = instalacion;
                            instUsu.IdInstalacion = instalacionUsuario.IdInstalacion;
                            instUsu.IdUsuario = pObjeto.IdUsuario;
                            mContexto.InstalacionUsuario.Add(instUsu);
                            try
                            {
                                //No se especifica usuario para no escribir en log todo lo modificardo.
                                mAssemblyLock.SaveChanges(mContexto);
                                componInstUsuario = new ComponenteInstalacionUsuario(mContexto);
                                componInstUsuario.CargarDatosEntidadADiccionario(instUsu, EntidadesBase<InstalacionUsuario>.Metodos.Insert, pDiccionario, pPrograma);
                            }
                            catch (PsigException psigEx)
                            {
                                throw new PsigException(ConstantesEmpresaUsuario.GetDescripcion(psigEx.Codigo), psigEx, psigEx.Codigo);
                            }
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(String.Format(ConstantesInstalacion.GetDescripcion(3), cont + "º"), null));
                        }
                        cont++;
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(3), null));
                }
                if (pValidaciones.Count == 0)
                    transaction.Commit();
                return usuarioActual;
            }
            catch (System.ArgumentNullException argNullEx)
            {
                excepcion = new PsigException(mensajeErr, argNullEx, 204);
                transaction.Rollback();
                throw argNullEx;
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException dbEx)
            {
                Int32 codigo = 121;
                excepcion = new PsigException(mensajeErr, dbEx, codigo);
                transaction.Rollback();
                throw excepcion;
            }
            catch (PsigException psigEx)
            {
                excepcion = psigEx;
                transaction.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                excepcion = new PsigException(mensajeErr, ex, 200);
                transaction.Rollback();
                throw ex;
            }
            finally
            {
                mContexto.Database.Connection.Close();
                if (excepcion != null)
                    throw excepcion;
            }
        }
    }
}
