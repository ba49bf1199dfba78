/*
 * Stores and reads Condicion rows through the Entity Framework context inherited from
 * EntidadesBase. It also converts a condition held as text, a chain of "property operator 'value'"
 * clauses joined by || or &&, to and from parallel lists. DesarmoCondicionDeBD splits the text
 * into a RetornoDesarmoCondidionBd, and ArmarStringCondicionParaBD joins lists back into text.
 * Insert, update and delete call LoadAssemblyLock before using mAssemblyLock to save. Update and
 * delete run inside a transaction opened on the shared context and close its connection
 * afterwards. Failures are rethrown as PsigException carrying a code from Constantes.
 */
namespace SevenAuthComponente.Mensajes
{
    #region Directivas
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Core;
    using System.Data.Entity.Infrastructure;
    using System.Linq;
    using PsigInterfaces;
    using SevenDatos;
    using GenericClases;
    using UtilesGenerales;
    using UtilesGenerales.Excepciones;
    using UtilesLogEntidad;

    #endregion Directivas

    /// <summary>
    /// Componente en relacion a las Condiciones.
    /// </summary>
    public class ComponenteCondicion : EntidadesBase<SevenDatos.Condicion>, IDisposable
    {
        #region Constantes
        /// <summary>
        /// Operators as they appear in the stored condition text. DesarmoCondicionDeBD splits on
        /// them and searches for them.
        /// </summary>
        public const string OperadorOr = "||";
        public const string OperadorAnd = "&&";

        /// <summary>
        /// Operator names placed in RetornoDesarmoCondidionBd.OperadorOrAnd in place of the stored
        /// symbols.
        /// </summary>
        public const string OperadorOrVisual = "OR";
        public const string OperadorAndVisual = "AND";

        #endregion Constantes

        #region Constructor
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="ComponenteCondicion" />.
        /// </summary>
        public ComponenteCondicion(string pConnectionString) : base(pConnectionString) { }
        #endregion Constructor

        #region IDisposable Implementado

        /// <summary>
        /// Only delegates to the base class, which owns the context.
        /// </summary>
        public override void Dispose() { base.Dispose(); }

        #endregion IDisposable Implementado

        #region Métodos Privados

        #region GetOperadorVisual

        /// <summary>
        /// Only an exact "||" maps to "OR"; any other input, including null or an empty string,
        /// maps to "AND". Callers pass only two-character slices already found to be "||" or
        /// "&amp;&amp;".
        /// </summary>
        private string GetOperadorVisual(string pOperadorOrAnd)
        {
            if (pOperadorOrAnd == OperadorOr) { return OperadorOrVisual; }
            else { return OperadorAndVisual; }
        }

        #endregion GetOperadorVisual

        #endregion Métodos Privados

        #region Métodos Publicos

        #region DesarmoCondicionDeBD
        /// <summary>
        /// Desarma condición que proviene de la base de datos
        /// </summary>
        /// <returns>RetornoDesarmoCondidion</returns>
        public RetornoDesarmoCondidionBd DesarmoCondicionDeBD(string pCondicionBd)
        {
            // The result has four parallel lists. Clause i is Propiedad[i], Operador[i] and
            // Valor[i], and OperadorOrAnd[i] joins clause i to clause i+1. For n clauses it
            // normally holds n-1 operators.
            RetornoDesarmoCondidionBd retorno = new RetornoDesarmoCondidionBd();
            String[] subCadenasOR = { ComponenteCondicion.OperadorOr, ComponenteCondicion.OperadorAnd };
            //Divido la cadena y guardo en un array
            string[] arrayCadena = pCondicionBd.Split(subCadenasOR, StringSplitOptions.None);

            string valor = null;
            int posInicio;
            int posFinSubCadenaOr;
            int posFinSubCadenaAnd;
            int posFinSubCadena;
            //Itero cada parte de la condición
            foreach (string item in arrayCadena)
            {
                // Each clause needs at least two space-separated tokens and one quoted value.
                // Otherwise the indexing here throws IndexOutOfRangeException. For example, an
                // empty input string splits into one empty piece and fails on this step. A null
                // input throws before reaching this point.
                retorno.Propiedad.Add(item.TrimStart().Split(' ')[0]);
                retorno.Operador.Add(item.TrimStart().Split(' ')[1]);
                // Splitting into at most three parts keeps spaces inside the value. Splitting the
                // third part on quotes and taking element 1 keeps the text between the first pair
                // of quotes. For example, "Edad > '18' " gives "Edad", ">" and "18".
                valor = item.TrimStart().Split(new char[] { ' ' }, 3)[2];
                retorno.Valor.Add(valor.Split('\'')[1]); //Limpio los ' ' que se traen por bd
            }
            //Voy recorriendo la cadena armando diccionario y guardando los operadores And y Or
            posInicio = 0;
            posFinSubCadenaOr = 0;
            posFinSubCadenaAnd = 0;
            posFinSubCadena = 0;
            // The split lost which operator separated the pieces, so this pass walks the original
            // string from posInicio and finds the nearest "||" or "&&". Example: in "Edad > '18'
            // && Pais = 'AR' || Tipo = 'X'", "&&" is found at 12, giving "AND" and posInicio 14.
            // "||" is then found at 13 of the rest, giving "OR" and posInicio 29. The last piece
            // has no operator, so the loop ends.
            for (int i = 0; i < retorno.Propiedad.Count(); i++)
            {
                string subCadena = pCondicionBd.Substring(posInicio, pCondicionBd.Length - posInicio);
                posFinSubCadenaOr = subCadena.IndexOf(OperadorOr);
                posFinSubCadenaAnd = subCadena.IndexOf(OperadorAnd);
                //Si si encontra || o && en la subcadena corre
                if (posFinSubCadenaOr > -1 || posFinSubCadenaAnd > -1)
                {
                    //Preguntar cual de los dos operdores se fijo primero si || o &&
                    if (posFinSubCadenaOr > -1 && posFinSubCadenaAnd > -1)
                    {
                        // When both operators occur in the remaining text, the smaller index is
                        // the one that directly follows the current clause.
                        if (posFinSubCadenaOr < posFinSubCadenaAnd) { posFinSubCadena = posFinSubCadenaOr; }
                        else { posFinSubCadena = posFinSubCadenaAnd; }
                    }
                    else if (posFinSubCadenaOr > -1) { posFinSubCadena = posFinSubCadenaOr; }
                    else { posFinSubCadena = posFinSubCadenaAnd; }
                    retorno.OperadorOrAnd.Add(GetOperadorVisual(subCadena.Substring(posFinSubCadena, 2)));
                    // Moves past the operator's two characters, so the next search starts inside
                    // the following clause.
                    posInicio = posInicio + posFinSubCadena + 2;
                }
                else { i = retorno.Propiedad.Count(); }
            }
            return retorno;
        }
        #endregion

        #region ArmarStringCondicionParaBD
        /// <summary>
        /// Arma la condición en base a el diccionario, para que se pueda guardar en la base de datos
        /// </summary>
        public string ArmarStringCondicionParaBD(List<string> pPropiedad, List<string> pOperador, List<string> pValor, List<string> pOperadorOrAnd)
        {
            // Starts as null, so an empty pPropiedad returns null rather than an empty string. C#
            // treats null as empty when concatenating, so the first clause is unaffected.
            string retorno = null;
            for (int i = 0; i < pPropiedad.Count(); i++)
            {
                // Every clause, including the last, is followed by pOperadorOrAnd[i] and a space.
                // For example, "Edad", ">", "18", "&&" gives "Edad > '18' && ". pOperador, pValor
                // and pOperadorOrAnd must each have at least pPropiedad.Count items, or
                // ArgumentOutOfRangeException is thrown.
                retorno = retorno + pPropiedad[i] + " " + pOperador[i] + " '" + pValor[i] + "' " + pOperadorOrAnd[i] + " ";
            }
            return retorno;
        }
        #endregion

        #region GetAllCondiciones



        /// <summary>
        /// Obtiene todas las condiciones
        /// </summary>
        public List<Condicion> GetAllCondiciones()
        {
            try
            {
                // Loads the whole set into memory. Both catch branches use the same message code
                // and differ only in the error code.
                return mContexto.Condicion.ToList();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, Constantes.ErroresNegativos.ParametrosIncorrectos);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, Constantes.ErroresNegativos.ErrorGenerico);
            }
        }


        /// <summary>
        /// Obtiene Condicion por Id.
        /// </summary>
        /// <param name="IdCondicion">Id de la condicion</param>
        public Condicion GetCondicion(long IdCondicion)
        {
            // Returns null when no row has that id. Exceptions here are not wrapped in
            // PsigException.
            return mContexto.Condicion.Where(c => (c.IdCondicion == IdCondicion)).FirstOrDefault();
        }


        #endregion GetAllCondiciones

        #region ConidcionUtilizada
        /// <summary>
        /// Repuesta si se utiliza una condición en tabla a TipoMensajeCanal
        /// </summary>
        public bool ConidcionUtilizada(int idCondicion)
        {
            try
            {
                // A condition counts as used as soon as one TipoMensajeCanalCondicion row
                // references its id. Only whether a match exists is checked.
                var c = mContexto.TipoMensajeCanalCondicion.Where(u => (u.IdCondicion == idCondicion)).FirstOrDefault();

                if (c == null) { return false; } else { return true; }
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, Constantes.ErroresNegativos.ParametrosIncorrectos);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, Constantes.ErroresNegativos.ErrorGenerico);
            }
        }
        #endregion
        #endregion Métodos Publicos

        #region CRUD

        #region DoInsert
        /// <summary>
        /// Inserta una condición nueva
        /// </summary>
        /// <param name="pObjeto">Condicion</param>
        /// <param name="pValidaciones">Validaciones</param>
        protected override SevenDatos.Condicion DoInsert(SevenDatos.Condicion pObjeto,
            List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                // Must run before the cast of mAssemblyLock below, which performs the save.
                LoadAssemblyLock();
                mContexto.Condicion.Add(pObjeto);
                ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);

                return pObjeto;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErroresNegativos.ParametrosIncorrectos), ex, Constantes.ErroresNegativos.ParametrosIncorrectos);
            }
            catch (OptimisticConcurrencyException ex)
            {
                //ERROR:"Se produjo un error inesperado. Verifique los datos o contacte a su Administrador de Sistemas";
                int idMensajeError = Constantes.ErroresNegativos.ErrorInesperado;

                throw new PsigException(Constantes.GetDescripcion(idMensajeError), ex, idMensajeError);
            }
            catch (PsigException ex)
            {
                // Placed before the general catch, so a PsigException raised while saving passes
                // through unchanged instead of being rewrapped as ErrorGenerico.
                throw (ex);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErroresNegativos.ErrorGenerico), ex, Constantes.ErroresNegativos.ErrorGenerico);
            }
        }
        #endregion DoInsert

        #region DoUpdate
        /// <summary>
        /// Hace un update de la entidad Condición.
        /// </summary>
        /// <param name="pObjeto">Condición</param>
        /// <param name="pValidaciones">Validaciones</param>
        protected override Condicion DoUpdate(Condicion pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // The connection is opened and the transaction begun before the try. A failure in
            // either step therefore skips the rollback below, and so does the finally block,
            // because it is attached to that try.
            var transaction = default(System.Data.Common.DbTransaction);
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                LoadAssemblyLock();
                // Makes the lock read and the save below run in the transaction opened above, so
                // they commit or roll back together.
                mContexto.Database.UseTransaction(transaction);
                string[] lCampos = { "IdCondicion" };
                object[] lCamposValores = { pObjeto.IdCondicion };
                Condicion lCondicionActual;
                // Reads the current row matching IdCondicion into lCondicionActual and returns a
                // result whose Codigo reports success or failure.
                var lRetorno = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock<Condicion>(mContexto, lCampos, lCamposValores, out lCondicionActual);
                if (lRetorno.Codigo == Constantes.ErroresNegativos.Exito)
                {
                    mContexto.Condicion.Attach(lCondicionActual);
                    // Copies the caller's values onto the row read from the database, so only that
                    // tracked row is saved. The following call then receives the row with its new
                    // values.
                    mContexto.Entry(lCondicionActual).CurrentValues.SetValues(pObjeto);
                    CargarDatosEntidadADiccionario(lCondicionActual, Metodos.Update, pDiccionario, "Modificación Condicion");
                    try
                    {
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (PsigException e)
                    {
                        // Replaces the message with the description ConstantesCondicion gives for
                        // the same code. The outer catch below still rewraps this exception with
                        // its own code.
                        throw new PsigException(SevenUtilidades.ConstantesCondicion.GetDescripcion(e.Codigo), e, e.Codigo);
                    }
                    transaction.Commit();
                }
                else
                {
                    // On a non-success code the caller receives the problem through pValidaciones,
                    // nothing is saved, and pObjeto is still returned.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
                }

                return pObjeto;

            }
            catch (Exception e)
            {
                // Each exception reaching here, including the PsigException from the save, rolls
                // back the transaction before the error code is chosen.
                transaction.Rollback();
                int lNumeroError = Constantes.ErroresNegativos.ErrorGenerico;
                //ERROR:"Se produjo un error inesperado. Verifique los datos o contacte a su Administrador de Sistemas";
                if (e is OptimisticConcurrencyException) { lNumeroError = Constantes.ErroresNegativos.ErrorInesperado; }
                // These checks run in order, and a later match overwrites the code set by an
                // earlier one.
                if (e is ArgumentNullException) { lNumeroError = Constantes.ErroresNegativos.ParametrosIncorrectos; }
                if (e is NotSupportedException) { lNumeroError = Constantes.ErroresNegativos.ExecuteSqlNoSoportado; }
                if (e is ObjectDisposedException) { lNumeroError = Constantes.ErroresNegativos.EntidadYaSiendoGestionada; }
                if (e is InvalidOperationException) { lNumeroError = Constantes.ErroresNegativos.ParametroInvalido; }
                // The message is built by inserting the Condicion entity name into the generic
                // failed-update text.
                throw new PsigException(String.Format(Constantes.GetDescripcion(Constantes.ErroresValidacion.EntidadActualizadaFallida), Constantes.GetDescripcion(Constantes.ErroresComunes.EntidadCondicion)), e, lNumeroError);
            }
            finally { mContexto.Database.Connection.Close(); }
        }
        #endregion DoUpdate

        #region DoDelete
        /// <summary>
        /// Hace la baja de una condición.
        /// </summary>
        /// <param name="pObjeto">Condición</param>
        /// <param name="pValidaciones">Validaciones</param>
        protected override Condicion DoDelete(Condicion pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            var transaction = default(System.Data.Common.DbTransaction);
            // Stays null unless the lock read succeeds, so callers get null when the delete is
            // only reported through pValidaciones.
            Condicion lReturn = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaction);
                string[] lCampos = { "IdCondicion" };
                object[] lCamposValores = { pObjeto.IdCondicion };
                Condicion lCondicionActual;
                var lRetorno = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock<Condicion>(mContexto, lCampos, lCamposValores, out lCondicionActual);
                if (lRetorno.Codigo == Constantes.ErroresNegativos.Exito)
                {
                    lReturn = pObjeto;
                    // Detaches the caller's instance before attaching the row that was read.
                    // Otherwise the context would track two entities with the same key, and Entity
                    // Framework's Attach would throw.
                    mContexto.Entry(lReturn).State = System.Data.Entity.EntityState.Detached;
                    mContexto.Condicion.Attach(lCondicionActual);
                    mContexto.Condicion.Remove(lCondicionActual);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    transaction.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
                }

                return lReturn;
            }
            catch (Exception e)
            {

                // Same rollback and code mapping as DoUpdate, using the failed-delete message
                // instead.
                transaction.Rollback();
                int lNumeroError = Constantes.ErroresNegativos.ErrorGenerico;
                //ERROR:"Se produjo un error inesperado. Verifique los datos o contacte a su Administrador de Sistemas";
                if (e is OptimisticConcurrencyException) { lNumeroError = Constantes.ErroresNegativos.ErrorInesperado; }
                if (e is ArgumentNullException) { lNumeroError = Constantes.ErroresNegativos.ParametrosIncorrectos; }
                if (e is NotSupportedException) { lNumeroError = Constantes.ErroresNegativos.ExecuteSqlNoSoportado; }
                if (e is ObjectDisposedException) { lNumeroError = Constantes.ErroresNegativos.EntidadYaSiendoGestionada; }
                if (e is InvalidOperationException) { lNumeroError = Constantes.ErroresNegativos.ParametroInvalido; }
                throw new PsigException(String.Format(Constantes.GetDescripcion(Constantes.ErroresValidacion.EntidadEliminadaFallida), Constantes.GetDescripcion(Constantes.ErroresComunes.EntidadCondicion)), e, lNumeroError);
            }
            finally { mContexto.Database.Connection.Close(); }
        }
        #endregion DoDelete
        #endregion CRUD

        #region PK
        /// <summary>
        /// Looks up the context's state entry for pCondicion and passes it to
        /// UtilesEF.GetEntityKeys. Entity Framework throws InvalidOperationException when the
        /// entity is not tracked by mContexto.
        /// </summary>
        public string GetPkCondicion(Condicion pCondicion)
        {
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pCondicion));
        }
        #endregion PK
    }

    /// <summary>
    /// Retorno
    /// </summary>
    public class RetornoDesarmoCondidionBd
    {
        public List<string> Propiedad { get; set; }
        public List<string> Operador { get; set; }
        public List<string> Valor { get; set; }
        public List<string> OperadorOrAnd { get; set; }

        /// <summary>
        /// Starts every list empty, so DesarmoCondicionDeBD can call Add without null checks.
        /// </summary>
        public RetornoDesarmoCondidionBd()
        {
            Propiedad = new List<string>();
            Operador = new List<string>();
            Valor = new List<string>();
            OperadorOrAnd = new List<string>();
        }
    }

    /// <summary>
    /// Adds the constant Entidad, with the value "Entidad", to the members inherited from
    /// ConstantesComponente.
    /// </summary>
    public class ConstantesComponenteCondicion : ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }

}
