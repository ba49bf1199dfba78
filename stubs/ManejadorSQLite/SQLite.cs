// Stand-in for the product's database engine handlers (ManejadorMotor.SQLServer, .Postgres, .MySQL), one per engine,
// loaded by name through the LockMotorBD setting: this one is for SQLite, the engine that stands in for SQL Server here.
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using GenericClases;
using PsigInterfaces;
using UtilesGenerales;
using UtilesGenerales.Excepciones;

namespace ManejadorMotor
{
    public class SQLite : IGestorMotor
    {
        public const int CodigoConcurrencia = 121;
        public const int CodigoRegistroInexistente = 122;
        public const int CodigoRegistroBloqueado = 123;
        public const int CodigoClaveDuplicada = 312;
        public const int CodigoRegistroEnUso = 313;

        public void SaveChanges(DbContext pContexto)
        {
            try
            {
                pContexto.SaveChanges();
            }
            catch (DbUpdateConcurrencyException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(CodigoConcurrencia), ex, CodigoConcurrencia);
            }
            catch (DbUpdateException ex)
            {
                SQLiteException vError = ErrorDelMotor(ex);
                if (vError != null && vError.ResultCode == SQLiteErrorCode.Constraint)
                {
                    int vCodigo = vError.Message.Contains("FOREIGN KEY") ? CodigoRegistroEnUso : CodigoClaveDuplicada;
                    throw new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
                }
                throw;
            }
        }

        public RetornoNegocio EjecutarSentenciaLock<T>(DbContext pContexto, string[] pNombresClave, object[] pValoresClave, out T pEntidad, int? pIntentos = null, string pExtra = "") where T : class
        {
            ParameterExpression vFila = Expression.Parameter(typeof(T), "fila");
            Expression vCondicion = null;
            for (int i = 0; i < pNombresClave.Length; i++)
            {
                MemberExpression vColumna = Expression.Property(vFila, pNombresClave[i]);
                Expression vIgual = Expression.Equal(vColumna, Expression.Constant(Convert.ChangeType(pValoresClave[i], Nullable.GetUnderlyingType(vColumna.Type) ?? vColumna.Type), vColumna.Type));
                vCondicion = vCondicion == null ? vIgual : Expression.AndAlso(vCondicion, vIgual);
            }
            var vFiltro = Expression.Lambda<Func<T, bool>>(vCondicion, vFila);

            int vIntentos = pIntentos ?? 1;
            for (int vIntento = 1; ; vIntento++)
            {
                try
                {
                    pEntidad = pContexto.Set<T>().AsNoTracking().Where(vFiltro).FirstOrDefault();
                    if (pEntidad == null)
                        return Error(CodigoRegistroInexistente, null);
                    return new RetornoNegocio { Codigo = 0 };
                }
                catch (Exception ex) when (ErrorDelMotor(ex)?.ResultCode == SQLiteErrorCode.Busy || ErrorDelMotor(ex)?.ResultCode == SQLiteErrorCode.Locked)
                {
                    if (vIntento >= vIntentos)
                    {
                        pEntidad = null;
                        return Error(CodigoRegistroBloqueado, ex);
                    }
                    Thread.Sleep(100);
                }
            }
        }

        private static RetornoNegocio Error(int pCodigo, Exception pExcepcion)
        {
            string vDescripcion = Constantes.GetDescripcion(pCodigo);
            return new RetornoNegocio { Codigo = pCodigo, Descripcion = vDescripcion, ExcepcionPsig = new PsigException(vDescripcion, pExcepcion, pCodigo) };
        }

        private static SQLiteException ErrorDelMotor(Exception pExcepcion)
        {
            for (Exception vEx = pExcepcion; vEx != null; vEx = vEx.InnerException)
                if (vEx is SQLiteException)
                    return (SQLiteException)vEx;
            return null;
        }
    }
}
