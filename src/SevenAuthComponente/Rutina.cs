/*
 * Looks up code/description pairs for an entity, either one row by code or one page of rows, and
 * reads and replays a user's permissions. Each instance works against one of three back ends,
 * chosen when it is built: an Entity Framework context for the auth database (mContexto), one for
 * a company database (gContexto), or an ODBC connection (gOdbcConnection). The lookup methods test
 * mContexto first, then gContexto, and otherwise take the ODBC path. The EF paths run Entity SQL
 * built from Entidad.Consulta, while the ODBC paths add WHERE/AND clauses with "?" parameters to
 * the text of Entidad.ConsultaRelativity, finding the column names with a regex. The permission
 * methods use gContexto, and ExportarPermisosAEmpresa disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Odbc;
using System.Linq;
using System.Text.RegularExpressions;
using DALUtils;
using PSIGDatos;
using SevenDatos;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Excepciones;

namespace SevenAuthComponente.Peltezo
{
    /// <summary>
    /// Each constructor leaves at most one of the three back-end fields non-null. CloseConnection
    /// disposes only the ODBC connection. The EF contexts are disposed only by _CheckearConexion
    /// (database branch) and ExportarPermisosAEmpresa.
    /// </summary>
    public class Rutina
    {
        /// <summary>
        /// Company database context, set when ConnectionFactory.EmpresaEsBaseDatos is true for the
        /// company; null on auth and ODBC instances.
        /// </summary>
        private PsigEntities gContexto { get; set; }
        /// <summary>
        /// Every ODBC command in this class runs on this one connection; set only when
        /// EmpresaEsBaseDatos is false.
        /// </summary>
        private OdbcConnection gOdbcConnection { get; set; }
        /// <summary>
        /// Set only by the first constructor for the three listed entity codes; when non-null it
        /// takes precedence over the other two back ends in both lookup methods.
        /// </summary>
        private SevenAuthEntities mContexto { get; set; }

        /// <summary>
        /// Picks the back end from the entity code, then from the company. Any failure, including a
        /// bad cast of the context, is rethrown as PsigException with description 23 and code 100,
        /// keeping the original as the inner exception.
        /// </summary>
        public Rutina(Empresa pEmpresa, string pCodigoEntidad, string pConnectionStringSistema)
        {
            try
            {
                // The comparison is exact and case-sensitive, so for example "menu" takes the
                // company branch below.
                if (pCodigoEntidad == "LINSCOM" || pCodigoEntidad == "MENU" || pCodigoEntidad == "PADNOM") // no me puedo garantizar todas las entidades que apuntan a sevenauth, asi q hardcode, pero dejando el hook para agregarlas mas facil
                {
                    mContexto = SevenAuthEntities.GetSevenAuthEntities(pConnectionStringSistema);
                    gOdbcConnection = null;
                    gContexto = null;
                }
                else
                {
                    mContexto = null;
                    // The factory is built from the system connection string and decides per
                    // company whether to hand out an EF context or an ODBC connection.
                    var cf = new ConnectionFactory(pConnectionStringSistema);
                    if (cf.EmpresaEsBaseDatos(pEmpresa))
                    {
                        // The context is cast to PsigEntities; if the factory returns another
                        // type, the cast throws and the catch below wraps the error.
                        gContexto = (PsigEntities)cf.GetContext(pEmpresa);
                        gOdbcConnection = null;
                    }
                    else
                    {
                        gOdbcConnection = cf.GetOdbcConnection(pEmpresa);
                        gContexto = null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(23), ex, 100);
            }
        }

        /// <summary>
        /// Same company-based choice as the else branch above, with no entity code, so mContexto
        /// stays null and the lookups never take the auth path.
        /// </summary>
        public Rutina(Empresa pEmpresa, string pConnectionStringSistema)
        {
            try
            {
                var cf = new ConnectionFactory(pConnectionStringSistema);
                if (cf.EmpresaEsBaseDatos(pEmpresa))
                {
                    gContexto = (PsigEntities)cf.GetContext(pEmpresa);
                    gOdbcConnection = null;
                }
                else
                {
                    gOdbcConnection = cf.GetOdbcConnection(pEmpresa);
                    gContexto = null;
                }
                mContexto = null;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(23), ex, 100);
            }
        }

        /// <summary>
        /// Builds the factory from an existing auth context instead of a connection string. That
        /// context is not stored, so mContexto remains null here as well.
        /// </summary>
        public Rutina(Empresa pEmpresa, SevenDatos.SevenAuthEntities pContexto)
        {
            try
            {
                var cf = new ConnectionFactory(pContexto);
                if (cf.EmpresaEsBaseDatos(pEmpresa))
                {
                    gContexto = (PsigEntities)cf.GetContext(pEmpresa);
                    gOdbcConnection = null;
                }
                else
                {
                    gOdbcConnection = cf.GetOdbcConnection(pEmpresa);
                    gContexto = null;
                }
                mContexto = null;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(23), ex, 100);
            }
        }

        /// <summary>
        /// Returns true or throws, never false. The database branch opens and closes the connection
        /// and then disposes gContexto, so this instance can't run EF queries afterwards. The ODBC
        /// branch opens the connection only if it isn't open and then closes it, so a connection
        /// that was open before the call is closed after it.
        /// </summary>
        public bool _CheckearConexion(Empresa pEmpresa)
        {
            bool retorno;

            // The branch is chosen by asking a fresh factory about pEmpresa again, not by checking
            // which field the constructor set.
            if (new ConnectionFactory(mContexto).EmpresaEsBaseDatos(pEmpresa))
            {
                try
                {
                    gContexto.Database.Connection.Open();
                    gContexto.Database.Connection.Close();
                    gContexto.Dispose();
                    retorno = true;
                }
                catch (Exception ex)
                {
                    // Both branches wrap connection failures the same way, with description 106
                    // and code 200.
                    throw new PsigException(Constantes.GetDescripcion(106), ex, 200);
                }
            }
            else
            {
                try
                {
                    if (gOdbcConnection.State != System.Data.ConnectionState.Open)
                    {
                        gOdbcConnection.Open();
                    }
                    gOdbcConnection.Close();
                    retorno = true;
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(106), ex, 200);
                }
            }

            return retorno;
        }

        /// <summary>
        /// Returns the first row whose codigo equals pDatoObtener, or null if there is none. For
        /// entity "RUBRO/CODIGO" the query text holds two queries split by '/', rubros first and
        /// codes second. The rubro comes from pDatoObtenerRubro or from the part of pDatoObtener
        /// before a comma. For example, "A1,007" with no rubro looks up rubro "A1" and code "007".
        /// </summary>
        public CodigoDescripcion ObtenerRutinaUnDato(Entidad pEntidad, string pDatoObtener, string pDatoObtenerRubro = null)
        {
            CodigoDescripcion retorno = null;

            if (mContexto != null)
            {
                // NoTracking keeps the returned records out of the context's change tracker. "it"
                // is the ObjectQuery's default alias, which the filter below relies on.
                var oq_resultado = new ObjectQuery<DbDataRecord>(pEntidad.Consulta, ((IObjectContextAdapter)mContexto).ObjectContext, MergeOption.NoTracking);
                const string filter = "it.codigo = @DatoAbuscar";
                // The code is passed as an ObjectParameter, not pasted into the text. If several
                // rows share the code, only the first in query order is returned.
                var result = oq_resultado.Where(filter, new ObjectParameter("DatoAbuscar", pDatoObtener)).FirstOrDefault();

                if (result != null)
                {
                    retorno = ConvertToCodigoDescripcion(result);
                }
            }
            else
            {
                if (gContexto != null)
                {
                    if (pEntidad.Codigo == "RUBRO/CODIGO")
                    {
                        // The split happens only when no rubro was passed. Only the first two
                        // pieces are used, so "A,B,C" gives rubro "A" and code "B".
                        if (pDatoObtenerRubro == null && pDatoObtener.Contains(","))
                        {
                            pDatoObtenerRubro = pDatoObtener.Split(',')[0];
                            pDatoObtener = pDatoObtener.Split(',')[1];
                        }

                        // With no rubro and no comma, the RUBRO/CODIGO branch leaves the result
                        // null.
                        if (pDatoObtenerRubro != null)
                        {
                            var oq_rubro = new ObjectQuery<DbDataRecord>(pEntidad.Consulta.Split('/')[0], ((IObjectContextAdapter)gContexto).ObjectContext, MergeOption.NoTracking);

                            const string filterRubro = "it.codigo = @DatoAbuscar";
                            DbDataRecord rubro = oq_rubro.Where(filterRubro, new ObjectParameter("DatoAbuscar", pDatoObtenerRubro)).FirstOrDefault();
                            // If the rubro exists and a code was given, the code is looked up too.
                            // If the rubro exists but the code is blank, the rubro alone is
                            // returned. If the rubro is missing, the result is null.
                            if (rubro != null && !string.IsNullOrWhiteSpace(pDatoObtener))
                            {
                                string cons = pEntidad.Consulta.Split('/')[1];
                                cons = cons.ToLower();
                                // The second query is lowercased and cut at its first "where", so
                                // only the "it.codigo" filter below applies. The query must
                                // contain "where": otherwise IndexOf gives -1 and Take yields an
                                // empty command text. The code is matched by codigo alone; the
                                // rubro found above is not part of this filter.
                                cons = new string(cons.Take(cons.IndexOf("where")).ToArray());
                                var oq_RubroCodigo = new ObjectQuery<DbDataRecord>(cons, ((IObjectContextAdapter)gContexto).ObjectContext, MergeOption.NoTracking);

                                const string filterRubroCodigo = "it.codigo = @DatoAbuscar";
                                DbDataRecord codigo = oq_RubroCodigo.Where(filterRubroCodigo, new ObjectParameter("DatoAbuscar", pDatoObtener)).FirstOrDefault();

                                // When both rows are found, the result has Codigo "rubro,code" and
                                // a joined description. When the code is missing, the rubro alone
                                // is returned, so callers can tell the two cases apart only by the
                                // comma in Codigo.
                                retorno = codigo != null ? ConvertToCodigoDescripcion(rubro, codigo) : ConvertToCodigoDescripcion(rubro);
                            }
                            else if (rubro != null && string.IsNullOrWhiteSpace(pDatoObtener))
                            {
                                retorno = ConvertToCodigoDescripcion(rubro);
                            }
                        }
                    }
                    else
                    {
                        var oq_resultado = new ObjectQuery<DbDataRecord>(pEntidad.Consulta, ((IObjectContextAdapter)gContexto).ObjectContext, MergeOption.NoTracking);
                        const string filter = "it.codigo = @DatoAbuscar";
                        var result = oq_resultado.Where(filter, new ObjectParameter("DatoAbuscar", pDatoObtener)).FirstOrDefault();

                        if (result != null)
                        {
                            retorno = ConvertToCodigoDescripcion(result);
                        }
                    }
                    // The gContexto path always returns here; everything below runs only on the
                    // ODBC back end.
                    return retorno;

                }

                if (pEntidad.Codigo == "RUBRO/CODIGO")
                {
                    if (pDatoObtenerRubro == null && pDatoObtener.Contains(","))
                    {
                        pDatoObtenerRubro = pDatoObtener.Split(',')[0];
                        pDatoObtener = pDatoObtener.Split(',')[1];
                    }

                    if (pDatoObtenerRubro != null)
                    {
                        // The ODBC side uses ConsultaRelativity, plain SQL split by '/' the same
                        // way as Consulta.
                        var consultaRubroPivote = pEntidad.ConsultaRelativity.Split('/')[0];
                        // The lazy pattern matches from the first whitespace up to the nearest "
                        // codigo". For "select r.cod_rubro codigo, r.nom descripcion from t" the
                        // match is " r.cod_rubro codigo", which is cut at its last space and
                        // stripped of spaces to give "r.cod_rubro".
                        const string campoCodigo = @"(\s.*?\scodigo)";
                        var matches = Regex.Matches(consultaRubroPivote, campoCodigo, RegexOptions.IgnoreCase);
                        // The code column must be the first select item, aliased as "codigo"
                        // without AS. Otherwise earlier columns or the word "as" end up in the
                        // name ("r.cod as codigo" gives "r.codas"). If nothing matches, matches[0]
                        // throws.
                        var campoCodigoRubroPivote = matches[0].Value.Substring(0, matches[0].Value.LastIndexOf(" ")).Replace(" ", string.Empty);
                        // The clause starts with AND, so the rubro query must already contain a
                        // WHERE.
                        var whereCodigoRubroPivote = " AND " + campoCodigoRubroPivote + " = ? ";

                        var odbcCommand = new OdbcCommand();
                        // ODBC ignores parameter names and binds them by position to the "?"
                        // marks, so the order of Add calls is what matters.
                        var odbcParameter = new OdbcParameter("@param1",OdbcType.NVarChar);
                        odbcParameter.Value = pDatoObtenerRubro;
                        odbcCommand.Parameters.Add(odbcParameter);
                        odbcCommand.Connection = gOdbcConnection;
                        odbcCommand.CommandText = consultaRubroPivote + whereCodigoRubroPivote;
                        // The rubro reader stays open on its row, because the conversion at the
                        // end reads it together with the code row.
                        var odbcDataReaderRubroPivote = odbcCommand.ExecuteReader();

                        // Only the first rubro row is used, even if several match.
                        var rubroPresente = odbcDataReaderRubroPivote.Read();

                        if (rubroPresente && !string.IsNullOrWhiteSpace(pDatoObtener))
                        {
                            var cons = pEntidad.ConsultaRelativity.Split('/')[1];
                            cons = cons.ToLower();
                            // As on the EF path, the code query loses its own where clause, and
                            // the column name is then found again in the trimmed text.
                            cons = new string(cons.Take(cons.IndexOf("where")).ToArray());

                            matches = Regex.Matches(cons, campoCodigo, RegexOptions.IgnoreCase);
                            campoCodigoRubroPivote = matches[0].Value.Substring(0, matches[0].Value.LastIndexOf(" ")).Replace(" ", string.Empty);

                            // WHERE is correct here because the original where clause was cut off
                            // above.
                            whereCodigoRubroPivote = " WHERE " + campoCodigoRubroPivote + " = ? ";

                            odbcCommand = new OdbcCommand();
                            odbcParameter = new OdbcParameter("@param1", OdbcType.NVarChar);
                            odbcParameter.Value = pDatoObtener;
                            odbcCommand.Parameters.Add(odbcParameter);
                            odbcCommand.Connection = gOdbcConnection;
                            odbcCommand.CommandText = cons + whereCodigoRubroPivote;
                            var odbcDataReader = odbcCommand.ExecuteReader();

                            if (odbcDataReader.Read())
                            {
                                // The two readers are merged into one result: Codigo "rubro,code"
                                // and Descripcion "rubro / code".
                                retorno = ConvertToCodigoDescripcion(odbcDataReaderRubroPivote, odbcDataReader);
                            }
                            else
                            {
                                retorno = ConvertToCodigoDescripcion(odbcDataReaderRubroPivote);
                            }

                            odbcDataReader.Dispose();
                            odbcCommand.Dispose();
                        }
                        else if (rubroPresente && string.IsNullOrWhiteSpace(pDatoObtener))
                        {
                            // A blank code returns the rubro row alone.
                            retorno = ConvertToCodigoDescripcion(odbcDataReaderRubroPivote);
                        }

                        odbcDataReaderRubroPivote.Dispose();
                        odbcCommand.Dispose();
                    }
                }
                else
                {
                    // The whole ConsultaRelativity gets " WHERE <code column> = ?" appended, so it
                    // must not already have a WHERE or anything after the FROM part.
                    var cons = pEntidad.ConsultaRelativity;
                    const string campoCodigo = @"(\s.*?\scodigo)";
                    var matches = Regex.Matches(cons, campoCodigo, RegexOptions.IgnoreCase);
                    var campoCodigoRubroPivote = matches[0].Value.Substring(0, matches[0].Value.LastIndexOf(" ")).Replace(" ", string.Empty);

                    var whereCodigoRubroPivote = " WHERE " + campoCodigoRubroPivote + " = ? ";

                    var odbcCommand = new OdbcCommand();
                    var odbcParameter = new OdbcParameter("@param1", OdbcType.NVarChar);
                    odbcParameter.Value = pDatoObtener;
                    odbcCommand.Parameters.Add(odbcParameter);
                    odbcCommand.Connection = gOdbcConnection;
                    odbcCommand.CommandText = cons + whereCodigoRubroPivote;
                    var odbcDataReader = odbcCommand.ExecuteReader();
                    // Only the first matching row is converted; no match leaves the result null.
                    if (odbcDataReader.Read())
                    {
                        retorno = ConvertToCodigoDescripcion(odbcDataReader);
                    }
                    odbcDataReader.Dispose();
                    odbcCommand.Dispose();
                }
            }
            return retorno;
        }

        /// <summary>
        /// Merges a rubro record and a code record. For example, ("01 ", "Ventas") plus ("A",
        /// "Caja") gives Codigo "01,A" and Descripcion "Ventas / Caja". The " / " is added only
        /// when the first description is non-empty, and Codigo always gets the comma, even when the
        /// second code is empty ("01,"). Values are trimmed at both ends, unlike the single-record
        /// overload. There is no NULL check here.
        /// </summary>
        private CodigoDescripcion ConvertToCodigoDescripcion(DbDataRecord pDb, DbDataRecord pDb2)
        {
            string codigo = "";
            string codigo2 = "";
            string descripcion = "";
            CodigoDescripcion retorno = new CodigoDescripcion();
            for (int i = 0; i < pDb.FieldCount; i++)
            {
                switch (pDb.GetName(i).ToLower())
                {
                    case "codigo":
                        {
                            codigo = pDb.GetString(i).Trim();
                            break;
                        }
                    case "descripcion":
                        {
                            // The description is appended with +=, so several descripcion columns
                            // in one record would be run together without a separator.
                            descripcion += pDb.GetString(i).Trim();
                            break;
                        }
                }
            }
            
            if (descripcion != "")
            {
                descripcion += " / ";
            }
            for (int i = 0; i < pDb2.FieldCount; i++)
            {
                switch (pDb2.GetName(i).ToLower())
                {
                    case "codigo":
                        {
                            codigo2 = pDb2.GetString(i).Trim();
                            break;
                        }
                    case "descripcion":
                        {
                            descripcion += pDb2.GetString(i).Trim();
                            break;
                        }
                }
            }

            retorno.Codigo = codigo + "," + codigo2;
            retorno.Descripcion = descripcion;

            return retorno;
        }


        public List<CodigoDescripcion> ObtenerRutina(Entidad pEntidad, int pCantidad, int pPagina, string pOrderBy, List<string> pCustomAuthorizeAttributePorNegacion, string pDatoLike, int pPos = 0, string pTipoSeleccionado = null, long pIdEmpresa = 0)
        {
            if (mContexto != null)
            {
                var oq_resultado = new ObjectQuery<DbDataRecord>(pEntidad.Consulta, ((IObjectContextAdapter)mContexto).ObjectContext, MergeOption.NoTracking);
                const string filterIdEmpresa = "it.IdEmpresa = @IdEmpresa";
                // The auth path always filters by IdEmpresa, so a caller that leaves the default 0
                // filters on company 0.
                oq_resultado = oq_resultado.Where(filterIdEmpresa, new ObjectParameter("IdEmpresa", pIdEmpresa));

                if (!string.IsNullOrWhiteSpace(pDatoLike))
                {
                    string filter = "it.codigo like @DatoAbuscar";
                    // The descripcion filter is added only when the query text contains the
                    // lowercase word "descripcion".
                    if (pEntidad.Consulta.Contains("descripcion"))
                    {
                        filter += " OR it.descripcion like @DatoAbuscar";
                    }
                    // The value is wrapped in % for a contains match. Any % or _ inside pDatoLike
                    // keep their LIKE wildcard meaning.
                    oq_resultado = oq_resultado.Where(filter, new ObjectParameter("DatoAbuscar", "%" + pDatoLike + "%"));
                }

                if (pCustomAuthorizeAttributePorNegacion != null)
                {
                    if (pCustomAuthorizeAttributePorNegacion.Count > 0)
                    {
                        string filter = null;

                        // For the list ["A","B"] this builds "it.codigo <> @DatoAfiltrar0 AND
                        // it.codigo <> @DatoAfiltrar1". The parameters are added afterwards with
                        // matching index suffixes, and null entries are passed through as they
                        // are.
                        for (var i = 0; i < pCustomAuthorizeAttributePorNegacion.Count; i++)
                        {
                            if (i > 0)
                            {
                                filter += " AND ";
                            }
                            filter += "it.codigo <> @DatoAfiltrar" + i;
                        }
                        oq_resultado = oq_resultado.Where(filter);

                        for (var y = 0; y < pCustomAuthorizeAttributePorNegacion.Count; y++)
                        {
                            oq_resultado.Parameters.Add(new ObjectParameter("DatoAfiltrar" + y, pCustomAuthorizeAttributePorNegacion[y]));
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(pOrderBy))
                {
                    pOrderBy = "codigo";
                }

                // The page is 1-based: pPagina 3 with pCantidad 20 gives skip 40. pPagina 0 gives
                // a negative skip.
                var skip = pPagina * pCantidad - pCantidad;
                // Entity SQL SKIP needs an ordering, so pOrderBy doubles as the sort key and must
                // name a column of the query.
                oq_resultado = oq_resultado.Skip("it." + pOrderBy, "@skip", new ObjectParameter("skip", skip));
                oq_resultado = (ObjectQuery<DbDataRecord>)oq_resultado.Take(pCantidad);


                // The query runs when it is enumerated, and rows with any NULL column are dropped,
                // so a page can hold fewer than pCantidad items.
                return ConverToListRutina(oq_resultado);
            }
            else
            { 
                if (gContexto != null)
                {
                    ObjectQuery<DbDataRecord> oq_resultado;
                    if (pEntidad.Codigo == "RUBRO/CODIGO")
                    {
                        // Pos = 0 es el select que me devuelve los rubros, y Pos = 1 el select que me devuelve los códigos de los rubros.
                        var consulta = pEntidad.Consulta.Split('/')[pPos];
                        // The type is pasted into the query as literal text, not bound as a
                        // parameter, so it must already be in the form the query expects at
                        // "@tipo".
                        if (consulta.Contains("@tipo") == true && pTipoSeleccionado != null)
                        {
                            consulta = consulta.Replace("@tipo", pTipoSeleccionado);
                        }
                        oq_resultado = new ObjectQuery<DbDataRecord>(consulta, ((IObjectContextAdapter)gContexto).ObjectContext, MergeOption.NoTracking);
                    }
                    else
                        oq_resultado = new ObjectQuery<DbDataRecord>(pEntidad.Consulta, ((IObjectContextAdapter)gContexto).ObjectContext, MergeOption.NoTracking);

                    if (!string.IsNullOrWhiteSpace(pDatoLike))
                    {
                        // Unlike the auth path, this path always filters on descripcion as well,
                        // so the query must expose a descripcion column.
                        const string filter = "it.codigo like @DatoAbuscar OR it.descripcion like @DatoAbuscar";
                        oq_resultado = oq_resultado.Where(filter,
                            new ObjectParameter("DatoAbuscar", "%" + pDatoLike + "%"));
                    }

                    if (pCustomAuthorizeAttributePorNegacion != null)
                    {
                        if (pCustomAuthorizeAttributePorNegacion.Count > 0)
                        {
                            string filter = null;

                            for (var i = 0; i < pCustomAuthorizeAttributePorNegacion.Count; i++)
                            {
                                if (i > 0)
                                {
                                    filter += " AND ";
                                }
                                filter += "it.codigo <> @DatoAfiltrar" + i;
                            }
                            oq_resultado = oq_resultado.Where(filter);

                            for (var y = 0; y < pCustomAuthorizeAttributePorNegacion.Count; y++)
                            {
                                oq_resultado.Parameters.Add(new ObjectParameter("DatoAfiltrar" + y, pCustomAuthorizeAttributePorNegacion[y]));
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(pOrderBy))
                    {
                        pOrderBy = "codigo";
                    }

                    var skip = pPagina * pCantidad - pCantidad;
                    oq_resultado = oq_resultado.Skip("it." + pOrderBy, "@skip", new ObjectParameter("skip", skip));
                    oq_resultado = (ObjectQuery<DbDataRecord>)oq_resultado.Take(pCantidad);


                    return ConverToListRutina(oq_resultado);
                }

                List<CodigoDescripcion> retorno = new List<CodigoDescripcion>();
                string consultaRelativity;
                if (pEntidad.Codigo == "RUBRO/CODIGO")
                {
                    // The same '/' split and pPos choice as on the EF path, applied to the SQL
                    // text.
                    consultaRelativity =
                        pEntidad.ConsultaRelativity.Split('/')[pPos];
                    if (consultaRelativity.Contains("@tipo") == true && pTipoSeleccionado != null)
                    {
                        consultaRelativity = consultaRelativity.Replace("@tipo", pTipoSeleccionado);
                    }
                }
                else
                    consultaRelativity = pEntidad.ConsultaRelativity;
                string where = "";
                string whereNegacion = "";

                var odbcCommand = new OdbcCommand();

                string campoPkTabla = "";
                string campoDescripcion = "";
                const string campoCodigo = @"(\s.*?\scodigo)";
                // Column names come from the select list, as in ObtenerRutinaUnDato. The pattern
                // for the description allows only one token before " descripcion", so "r.nom
                // descripcion" gives "r.nom". Both aliases must be present, or matches[0] throws.
                var matches = Regex.Matches(consultaRelativity, campoCodigo, RegexOptions.IgnoreCase);
                campoPkTabla = matches[0].Value.Substring(0, matches[0].Value.LastIndexOf(" ")).Replace(" ", string.Empty);
                const string campoDescripcionPattern = @"((\s[^\s]*?)?\sdescripcion)";
                matches = Regex.Matches(consultaRelativity, campoDescripcionPattern, RegexOptions.IgnoreCase);
                campoDescripcion = matches[0].Value.Substring(0, matches[0].Value.LastIndexOf(" ")).Replace(" ", string.Empty);

                // IsNullOrEmpty is used here, so a whitespace-only pDatoLike still filters on this
                // path, while the EF paths ignore it.
                if (!string.IsNullOrEmpty(pDatoLike))
                {
                    // RUBRO/CODIGO queries already have a WHERE, so they get AND; other queries
                    // get WHERE.
                    if (pEntidad.Codigo == "RUBRO/CODIGO")
                    {
                        where = " AND (" + campoPkTabla + " like ?  OR " + campoDescripcion + " like ?)";
                    }
                    else
                    {
                        where = " WHERE (" + campoPkTabla + " like ?  OR " + campoDescripcion + " like ?)";
                    }
                    // The same pattern is bound twice because the clause has two "?" marks, one
                    // for the code and one for the description.
                    var param1 = new OdbcParameter("@param1", OdbcType.NVarChar);
                    param1.Value = "%" + pDatoLike + "%";
                    odbcCommand.Parameters.Add(param1);
                    var param2 = new OdbcParameter("@param2", OdbcType.NVarChar);
                    param2.Value = "%" + pDatoLike + "%";
                    odbcCommand.Parameters.Add(param2);
                }

                if (pCustomAuthorizeAttributePorNegacion != null)
                {
                    if (pCustomAuthorizeAttributePorNegacion.Count > 0)
                    {
                        whereNegacion = "";
                        // Null or empty entries are skipped. Parameter names continue from the
                        // current count (for example "@param3" after the two LIKE parameters), but
                        // ODBC binds by position.
                        foreach (var campovaloncurso in pCustomAuthorizeAttributePorNegacion)
                        {
                            if (!string.IsNullOrEmpty(campovaloncurso))
                            {
                                var clause = " " + campoPkTabla + " <> ?";
                                var paramNegacion = new OdbcParameter("@param" + (odbcCommand.Parameters.Count + 1), OdbcType.NVarChar);
                                paramNegacion.Value = campovaloncurso;
                                odbcCommand.Parameters.Add(paramNegacion);
                                // Each clause is added through UtilesGral.ConcatWithSeparator with
                                // " AND " as the separator.
                                whereNegacion = UtilesGral.ConcatWithSeparator(whereNegacion, " AND ", clause);
                            }
                        }

                        if (pEntidad.Codigo == "RUBRO/CODIGO")
                        {
                            whereNegacion = " AND " + whereNegacion;
                        } 
                        else
                        {
                            // The exclusions start the WHERE only when no LIKE clause was added
                            // before them.
                            if (string.IsNullOrEmpty(where))
                            {
                                whereNegacion = " WHERE " + whereNegacion;
                            }
                            else
                            {
                                whereNegacion = " AND " + whereNegacion;
                            }
                        }

                    } 
                }

                // The default sort is the code column found by the regex. Any pOrderBy given is
                // used as raw SQL after ORDER BY.
                if (string.IsNullOrEmpty(pOrderBy))
                {
                    pOrderBy = campoPkTabla;
                }
                pOrderBy = " ORDER BY " + pOrderBy;


                odbcCommand.Connection = gOdbcConnection;
                // The text order (base query, LIKE, exclusions, ORDER BY) matches the order in
                // which the parameters were added.
                odbcCommand.CommandText = consultaRelativity + where + whereNegacion + pOrderBy;
                var odbcDataReader = odbcCommand.ExecuteReader();
                // Paging happens on the client: the loop reads up to pCantidad*pPagina rows and
                // keeps those from index pCantidad*(pPagina-1). With 10 rows per page and page 3,
                // it reads rows 0 to 29 and keeps 20 to 29, stopping early if the reader runs out.
                for (var i = 0; i < pCantidad * pPagina && odbcDataReader.Read(); i++)
                {
                    if (i >= pCantidad * (pPagina - 1))
                    {
                        retorno.Add(ConvertToCodigoDescripcion(odbcDataReader));
                    } 
                }

                odbcDataReader.Dispose();
                odbcCommand.Dispose();
                return retorno;
            }
        }

        /// <summary>
        /// Returns the user's action permissions and their data permissions for one entity. Both
        /// calls read gContexto.
        /// </summary>
        public Tuple<List<PermisoAccionSistemaExplotado>, List<PermisoDatoExplotado>> ObtenerPermisosUsuario(Int64 pIdUsuario, Int64 pIdEmpresa, string pEntidad)
        {
            var lpa = ObtenerPermisoAccionSistema(pIdUsuario, pIdEmpresa);
            var lpd = ObtenerPermisoDatos(pIdUsuario, pIdEmpresa, pEntidad);
            return Tuple.Create(lpa, lpd);
        }

        /// <summary>
        /// Filters only by user. pIdEmpresa is not part of the query and is only copied into each
        /// result.
        /// </summary>
        public List<PermisoAccionSistemaExplotado> ObtenerPermisoAccionSistema(Int64 pIdUsuario, Int64 pIdEmpresa)
        {
            var retorno = new List<PermisoAccionSistemaExplotado>();
            // ToList loads all rows before the loop, so the mapping does not run against an open
            // query.
            foreach (var unPse in gContexto.permisoaccionsistemaexplotado.Where(pase => pase.idusuario == pIdUsuario).ToList())
            {
                var unPermisoAccionSistema = new PermisoAccionSistemaExplotado() { IdUsuario = unPse.idusuario, IdEmpresa = pIdEmpresa, IdAccionSistema = unPse.idaccionsistema, AccionPsig = unPse.accionpsig, ControladorPsig = unPse.controladorpsig, CriterioAuthAccionSistema = unPse.criterioauthaccion, VersionFila = unPse.versionfila };
                retorno.Add(unPermisoAccionSistema);
            }
            return retorno;
        }

        /// <summary>
        /// Matches the entity code exactly, together with the user id.
        /// </summary>
        private List<PermisoDatoExplotado> ObtenerPermisoDatos(Int64 pIdUsuario, Int64 pIdEmpresa, string pEntidad)
        {
            var retorno = new List<PermisoDatoExplotado>();
            foreach (var unPde in gContexto.permisodatoexplotado.Where(pde => pde.idusuario == pIdUsuario && pde.entidadcodigo == pEntidad).ToList())
            {
                var unPermisoDato = new PermisoDatoExplotado() { IdUsuario = unPde.idusuario, IdEmpresa = pIdEmpresa, EntidadCodigo = unPde.entidadcodigo, Accion = unPde.accion, CriterioAuthPositivo = unPde.criterioauthpositivo, IndiceAccion = unPde.indiceaccion, Valor = unPde.valor, VersionFila = unPde.versionfila };
                retorno.Add(unPermisoDato);
            }
            return retorno;
        }


        /// <summary>
        /// Enumerating the query runs it. Records that convert to null (any NULL column) are
        /// skipped.
        /// </summary>
        private List<CodigoDescripcion> ConverToListRutina(ObjectQuery<DbDataRecord> pConsulta)
        {
            var retorno = new List<CodigoDescripcion>();
            foreach (DbDataRecord item in pConsulta)
            {
                CodigoDescripcion converted = ConvertToCodigoDescripcion(item);
                if (converted != null)
                {
                    retorno.Add(converted);
                }
            }

            return retorno;
        }

        /// <summary>
        /// A NULL in any column, not just codigo or descripcion, makes the whole record null.
        /// Codigo is trimmed only at the end and the description not at all. "nombre" also fills
        /// Descripcion, and when both columns exist the later one wins. Descripcion defaults to an
        /// empty string.
        /// </summary>
        private CodigoDescripcion ConvertToCodigoDescripcion(DbDataRecord pDb)
        {
            var codigoDescripcion = new CodigoDescripcion();
            for (var i = 0; i < pDb.FieldCount; i++)
            {
                if (!pDb.IsDBNull(i))
                {
                    switch (pDb.GetName(i).ToLower())
                    {
                        case "codigo":
                            {
                                codigoDescripcion.Codigo = pDb.GetString(i).TrimEnd();
                                break;
                            }
                        case "descripcion":
                        case "nombre":
                            {
                                codigoDescripcion.Descripcion = pDb.GetString(i);
                                break;
                            }
                        case "tipo":
                            {
                                codigoDescripcion.Tipo = pDb.GetString(i);
                                break;
                            }
                    }
                    // This runs inside the loop, so a later descripcion or nombre column still
                    // replaces the empty default.
                    if (codigoDescripcion.Descripcion == null)
                    {
                        codigoDescripcion.Descripcion = string.Empty;
                    }
                }
                else
                {
                    codigoDescripcion = null;
                    return codigoDescripcion;
                }
            }
            return codigoDescripcion;
        }

        /// <summary>
        /// Unlike the DbDataRecord version, this has no NULL check and does not recognise "nombre",
        /// so Descripcion stays null when there is no descripcion column.
        /// </summary>
        private CodigoDescripcion ConvertToCodigoDescripcion(OdbcDataReader pDr)
        {
            var codigoDescripcion = new CodigoDescripcion();

            for (var i = 0; i < pDr.FieldCount; i++)
            {
                switch (pDr.GetName(i).ToLower())
                {
                    case "codigo": {
                            codigoDescripcion.Codigo = pDr.GetString(i).TrimEnd();
                            break;
                        }
                    case "descripcion": {
                            codigoDescripcion.Descripcion = pDr.GetString(i).TrimEnd();
                            break;
                        }
                    case "tipo": {
                            codigoDescripcion.Tipo = pDr.GetString(i).TrimEnd();
                            break;
                        }
                }
            }
            return codigoDescripcion;
        }

        /// <summary>
        /// The ODBC version of the rubro/code merge: Codigo "rubro,code" and Descripcion "rubro /
        /// code". Tipo is taken only from the first reader, and values are trimmed only at the end.
        /// </summary>
        private CodigoDescripcion ConvertToCodigoDescripcion(OdbcDataReader pDr, OdbcDataReader pDr2)
        {
            var retorno = new CodigoDescripcion();
            string codigo = "";
            string codigo2 = "";
            string descripcion = "";

            for (var i = 0; i < pDr.FieldCount; i++)
            {
                switch (pDr.GetName(i).ToLower())
                {
                    case "codigo":
                        {
                            codigo = pDr.GetString(i).TrimEnd();
                            break;
                        }
                    case "descripcion":
                        {
                            descripcion = pDr.GetString(i).TrimEnd();
                            break;
                        }
                    case "tipo":
                        {
                            retorno.Tipo = pDr.GetString(i).TrimEnd();
                            break;
                        }
                }
            }

            if (descripcion != "")
            {
                descripcion += " / ";
            }

            for (var i = 0; i < pDr2.FieldCount; i++)
            {
                switch (pDr2.GetName(i).ToLower())
                {
                    case "codigo":
                        {
                            codigo2 = pDr2.GetString(i).TrimEnd();
                            break;
                        }
                    case "descripcion":
                        {
                            descripcion += pDr2.GetString(i).TrimEnd();
                            break;
                        }
                }
            }
            retorno.Codigo = codigo + "," + codigo2;
            retorno.Descripcion = descripcion;

            return retorno;
        }

        /// <summary>
        /// Disposes only the ODBC connection; the EF contexts are left as they are.
        /// </summary>
        public void CloseConnection()
        {
            if (gOdbcConnection != null)
            {
                gOdbcConnection.Dispose();
            }
        }

        /// <summary>
        /// Replays the auth database's permission logs for pIdEmpresa into the company database's
        /// exploded tables, all in one transaction. It returns null on success, or a description
        /// plus the exception on failure, and does not throw. The two flags choose which logs are
        /// replayed. On success or on a replay failure, gContexto is closed and disposed in
        /// finally.
        /// </summary>
        public Tuple<string, Exception> ExportarPermisosAEmpresa(SevenAuthEntities pCtx, Int64 pIdEmpresa, bool pImportoPermisosDatos, bool pImportoPermisosAccionSistema)
        {
            System.Data.Common.DbTransaction transaccion;
            try
            {
                // The connection is opened explicitly so the transaction below can be started on
                // it and used by EF for all queries and the save.
                gContexto.Database.Connection.Open();
            }
            catch (Exception ex)
            {
                // If opening fails, the method returns description 100 right away, before any
                // transaction exists.
                return new Tuple<string, Exception>(Constantes.GetDescripcion(100), ex);
            }

            try
            {
                transaccion = gContexto.Database.Connection.BeginTransaction();
            }
            catch (Exception ex)
            {
                gContexto.Database.Connection.Close();
                // If the transaction can't start, the connection is closed and description 120 is
                // returned.
                return new Tuple<string, Exception>(Constantes.GetDescripcion(120), ex);
            }

            try
            {
                // UseTransaction makes EF run the queries below and SaveChanges inside this
                // transaction.
                gContexto.Database.UseTransaction(transaccion);

                if (pImportoPermisosAccionSistema)
                {
                    // Every log row for the company is applied, in id order, so the changes replay
                    // in the order they were recorded. For example, an Insert followed by a Delete
                    // of the same permission cancel out.
                    foreach (PermisoAccionSistemaLog unPermisoAccionSistemaLog in pCtx.PermisoAccionSistemaLog.Where(pas => pas.IdEmpresa == pIdEmpresa).OrderBy(pas => pas.IdPermisoAccionSistemaLog))
                    {
                        switch (unPermisoAccionSistemaLog.AccionLog)
                        {
                            // Inserts are only queued in the context; nothing is written until
                            // SaveChanges.
                            case (int) AccionLog.Insert:
                            {
                                var unPermisoAccionSistemaExplotado = new permisoaccionsistemaexplotado();
                                unPermisoAccionSistemaExplotado.idusuario = unPermisoAccionSistemaLog.IdUsuario;
                                unPermisoAccionSistemaExplotado.idaccionsistema = unPermisoAccionSistemaLog.IdAccionSistema;
                                unPermisoAccionSistemaExplotado.controladorpsig = unPermisoAccionSistemaLog.ControladorPsig;
                                unPermisoAccionSistemaExplotado.accionpsig = unPermisoAccionSistemaLog.AccionPsig;
                                unPermisoAccionSistemaExplotado.criterioauthaccion = unPermisoAccionSistemaLog.CriterioAuthAccionSistema;
                                gContexto.permisoaccionsistemaexplotado.Add(unPermisoAccionSistemaExplotado);
                                break;
                            }
                            case (int) AccionLog.Delete:
                            {
                                // Local is searched first so that a row queued by an earlier
                                // Insert in this same run can be removed before it is saved. Rows
                                // are matched on user, controller and action, not on the action id
                                // or the criterion.
                                var unPermisoAccionSistemaExplotado =
                                    gContexto.permisoaccionsistemaexplotado.Local.FirstOrDefault(
                                        pas =>
                                        pas.idusuario == unPermisoAccionSistemaLog.IdUsuario &&
                                        pas.controladorpsig == unPermisoAccionSistemaLog.ControladorPsig &&
                                        pas.accionpsig == unPermisoAccionSistemaLog.AccionPsig) ??
                                    gContexto.permisoaccionsistemaexplotado.Where(
                                        pas =>
                                        pas.idusuario == unPermisoAccionSistemaLog.IdUsuario &&
                                        pas.controladorpsig == unPermisoAccionSistemaLog.ControladorPsig &&
                                        pas.accionpsig == unPermisoAccionSistemaLog.AccionPsig).FirstOrDefault();
                                if (unPermisoAccionSistemaExplotado != null)
                                {
                                    gContexto.permisoaccionsistemaexplotado.Remove(unPermisoAccionSistemaExplotado);
                                }
                                break;
                            }
                            // DeleteAll queries the database only, so rows queued by earlier
                            // Inserts in this run, which are not saved yet, are not removed by it.
                            case (int) AccionLog.DeleteAll:
                            {
                                foreach (
                                    permisoaccionsistemaexplotado unPermisoAccionSistemaExplotado in
                                        gContexto.permisoaccionsistemaexplotado.Where(
                                            pas => pas.idusuario == unPermisoAccionSistemaLog.IdUsuario))
                                {
                                    gContexto.permisoaccionsistemaexplotado.Remove(unPermisoAccionSistemaExplotado);
                                }
                                break;
                            }
                        }
                    }
                }

                if (pImportoPermisosDatos)
                {
                    // Data-permission logs are replayed in id order after the action logs, inside
                    // the same transaction.
                    foreach (PermisoDatoLog unPermisoDatoLog in pCtx.PermisoDatoLog.Where(pdo => pdo.IdEmpresa == pIdEmpresa).OrderBy(pdo => pdo.IdPermisoDatoLog))
                    {
                        switch (unPermisoDatoLog.AccionLog)
                        {
                            case (int) AccionLog.Insert:
                            {
                                var unPermisoDatoExplotado = new permisodatoexplotado();
                                unPermisoDatoExplotado.idusuario = unPermisoDatoLog.IdUsuario;
                                unPermisoDatoExplotado.entidadcodigo = unPermisoDatoLog.EntidadCodigo;
                                unPermisoDatoExplotado.accion = unPermisoDatoLog.Accion;
                                unPermisoDatoExplotado.valor = unPermisoDatoLog.Valor;
                                unPermisoDatoExplotado.indiceaccion = unPermisoDatoLog.IndiceAccion;
                                unPermisoDatoExplotado.criterioauthpositivo = unPermisoDatoLog.CriterioAuthPositivo;
                                gContexto.permisodatoexplotado.Add(unPermisoDatoExplotado);
                                break;
                            }
                            case (int) AccionLog.Delete:
                            {
                                // Matched on user, entity, action index and value; the action name
                                // is not compared.
                                var unPermisoDatoExplotado =
                                    gContexto.permisodatoexplotado.Local.FirstOrDefault(
                                        pde =>
                                        pde.idusuario == unPermisoDatoLog.IdUsuario &&
                                        pde.entidadcodigo == unPermisoDatoLog.EntidadCodigo &&
                                        pde.indiceaccion == unPermisoDatoLog.IndiceAccion &&
                                        pde.valor == unPermisoDatoLog.Valor) ??
                                    gContexto.permisodatoexplotado.Where(
                                        pde =>
                                        pde.idusuario == unPermisoDatoLog.IdUsuario &&
                                        pde.entidadcodigo == unPermisoDatoLog.EntidadCodigo &&
                                        pde.indiceaccion == unPermisoDatoLog.IndiceAccion &&
                                        pde.valor == unPermisoDatoLog.Valor).FirstOrDefault();
                                if (unPermisoDatoExplotado != null)
                                {
                                    gContexto.permisodatoexplotado.Remove(unPermisoDatoExplotado);
                                }
                                break;
                            }
                            case (int) AccionLog.DeleteAll:
                            {
                                foreach (
                                    permisodatoexplotado unPermisoDatoExplotado in
                                        gContexto.permisodatoexplotado.Where(
                                            pas => pas.idusuario == unPermisoDatoLog.IdUsuario))
                                {
                                    gContexto.permisodatoexplotado.Remove(unPermisoDatoExplotado);
                                }
                                break;
                            }
                            // Removes the user's rows for this entity and action, plus the user's
                            // "$AUSENCIA" marker rows.
                            case (int)AccionLog.DeleteAllByEntidadCodigoAndAccion:
                            {
                                foreach (
                                    permisodatoexplotado unPermisoDatoExplotado in
                                        gContexto.permisodatoexplotado.Where(
                                            pas => pas.idusuario == unPermisoDatoLog.IdUsuario && ((pas.entidadcodigo == unPermisoDatoLog.EntidadCodigo && pas.accion == unPermisoDatoLog.Accion) || (pas.entidadcodigo == "$AUSENCIA" && pas.accion == "$AUSENCIA"))))
                                {
                                    gContexto.permisodatoexplotado.Remove(unPermisoDatoExplotado);
                                }
                                break;
                            }
                            case (int)AccionLog.DeleteAllByEntidadCodigoAndAccionAndValorNotEqualAll:    
                            {
                                foreach (
                                    permisodatoexplotado unPermisoDatoExplotado in
                                        gContexto.permisodatoexplotado.Where(
                                            pas => pas.idusuario == unPermisoDatoLog.IdUsuario && ((pas.entidadcodigo == unPermisoDatoLog.EntidadCodigo && pas.accion == unPermisoDatoLog.Accion && pas.valor != "$TODOS") || (pas.entidadcodigo == "$AUSENCIA" && pas.accion == "$AUSENCIA" && pas.valor == "$AUSENCIA"))))
                                {
                                    gContexto.permisodatoexplotado.Remove(unPermisoDatoExplotado);
                                }
                                break;
                            }
                        }
                    }
                }

                // All queued changes are written in a single SaveChanges, and only then is the
                // transaction committed. An error anywhere leaves the company database unchanged.
                gContexto.SaveChanges();
                transaccion.Commit();
            }
            catch (Exception ex)
            {
                // Rolls back and returns description 34 with the exception that caused it.
                transaccion.Rollback();
                return new Tuple<string, Exception>(Constantes.GetDescripcion(34), ex);
            }
            finally
            {
                // The context is disposed here, so this instance can't be used for EF work after
                // the export.
                gContexto.Database.Connection.Close();
                gContexto.Dispose();
            }

            // A null return means the export succeeded.
            return null;
        }
    }
}
