/*
 * Exercises the condition component and the per-channel message type component against the
 * database that BaseDeDatos prepares. Each test checks both the rows that the components write and
 * the change notices they push to the shared Notificacion recorder. Both factories pass the
 * connection string and attach that recorder, and each component lives only inside its own using
 * block. Conditions come first because the channel configuration links to them by id. The last
 * test builds a configuration tree, rewrites it, and then deletes it until its three tables are
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenAuthComponente.Mensajes;
using SevenDatos;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Condiciones y configuración de los tipos de mensaje por canal.
    /// </summary>
    public class MensajesConfiguracionTests : BaseDeDatos
    {
        /// <summary>
        /// Creates a fresh condition component that is wired to the shared recorder, so the Insert,
        /// Update and Delete calls below can be matched against Notificacion.Recibidas.
        /// </summary>
        private ComponenteCondicion Condiciones()
        {
            return new ComponenteCondicion(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Inserts a condition with the given expression text and returns the generated id. The
        /// assertion on the validation list stops the caller at this point if the component
        /// reported a problem, so later steps never run against a row that is missing.
        /// </summary>
        private long InsertarCondicion(string pCodigo)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Condiciones())
            {
                var vCondicion = vComponente.Insert(new Condicion { Codigo = pCodigo }, vValidaciones, "Prueba");
                Assert.Empty(vValidaciones);
                return vCondicion.IdCondicion;
            }
        }

        [Fact]
        public void InsertarModificarYEliminarCondiciones()
        {
            // Two conditions are needed. One gets linked to a channel and so cannot be deleted;
            // the other stays free and is deleted at the end.
            long vId = InsertarCondicion("Pais == 'AR'");
            long vOtra = InsertarCondicion("Monto > '100'");
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Condicion" && m.Metodo == "Insert");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Condiciones())
                vComponente.Update(new Condicion { IdCondicion = vId, Codigo = "Pais == 'UY'" }, vValidaciones, ConstantesComponenteCondicion.Entidad);
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Condicion" && m.Metodo == "Update");
            using (var vComponente = Condiciones())
            {
                // GetAllCondiciones is expected to return the conditions in insertion order, with
                // the first one's text already replaced by the update.
                Assert.Equal(new[] { "Pais == 'UY'", "Monto > '100'" }, vComponente.GetAllCondiciones().Select(c => c.Codigo));
                Assert.Equal("Monto > '100'", vComponente.GetCondicion(vOtra).Codigo);
                // Nothing links this condition yet, so it is reported as unused.
                Assert.False(vComponente.ConidcionUtilizada((int)vId));
            }

            // Linking the first condition to channel row 1 with raw SQL is enough to make it count
            // as used.
            Ejecutar("INSERT INTO TipoMensajeCanalCondicion (IdTipoMensajeCanal, IdCondicion) VALUES (1, " + vId + ");");
            using (var vComponente = Condiciones())
            {
                Assert.True(vComponente.ConidcionUtilizada((int)vId));
                // Deleting a condition that is in use throws PsigException instead of adding to
                // the validation list. The count that follows shows that neither row was removed.
                Assert.Throws<PsigException>(() => vComponente.Delete(new Condicion { IdCondicion = vId }, vValidaciones, "Prueba"));
            }
            Assert.Equal(2L, Escalar("SELECT COUNT(*) FROM Condicion"));
            // The unlinked condition deletes without validations, and its row is gone.
            using (var vComponente = Condiciones())
                vComponente.Delete(new Condicion { IdCondicion = vOtra }, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Condicion WHERE IdCondicion = " + vOtra));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Condicion" && m.Metodo == "Delete");
        }

        [Fact]
        public void DesarmarUnaCondicionYVolverlaAArmar()
        {
            using (var vComponente = Condiciones())
            {
                // For three comparisons the split yields three parallel lists: properties,
                // operators, and values with the quotes stripped. It also yields two joiners,
                // written as AND and OR rather than && and ||.
                RetornoDesarmoCondidionBd vPartes = vComponente.DesarmoCondicionDeBD("Ciudad == 'Buenos Aires' && Monto > '100' || Tipo != 'X'");
                Assert.Equal(new[] { "Ciudad", "Monto", "Tipo" }, vPartes.Propiedad);
                Assert.Equal(new[] { "==", ">", "!=" }, vPartes.Operador);
                Assert.Equal(new[] { "Buenos Aires", "100", "X" }, vPartes.Valor);
                Assert.Equal(new[] { "AND", "OR" }, vPartes.OperadorOrAnd);
                // Rebuilding takes the joiners in their && and || form, one per comparison, with
                // an empty string after the last one. The result is trimmed before the comparison,
                // so spaces at either end of the rebuilt string do not fail the test.
                string vCondicion = vComponente.ArmarStringCondicionParaBD(vPartes.Propiedad, vPartes.Operador, vPartes.Valor, new List<string> { "&&", "||", "" });
                Assert.Equal("Ciudad == 'Buenos Aires' && Monto > '100' || Tipo != 'X'", vCondicion.Trim());
            }
        }

        /// <summary>
        /// Factory for the channel configuration component, wired to the same recorder as the
        /// condition factory.
        /// </summary>
        private TipoMensajeCanalComponente Tipos()
        {
            return new TipoMensajeCanalComponente(ConnectionString) { Notificacion = Notificacion };
        }

        [Fact]
        public void ConfigurarUnTipoDeMensajePorCanal()
        {
            // Seeds one installation, one company and one message type. The code below uses 1 as
            // the message type id, so that row must be the first one in its table.
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Prueba', 1); INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES (1, 'Empresa', 0, 0, 0, 1, 1); INSERT INTO TipoMensaje DEFAULT VALUES;");
            long vIdCondicion = InsertarCondicion("Pais == 'AR'");
            var vTipo = new TipoMensajeCanal { IdTipoMensaje = 1, IdEmpresa = 1 };
            // The new configuration carries one link to the existing condition, with one variable
            // value under it. Insert is expected to save the whole tree and write the generated
            // ids back onto these same objects.
            vTipo.TipoMensajeCanalCondicion.Add(new TipoMensajeCanalCondicion { IdCondicion = vIdCondicion, TipoMensajeCanalCondicionValor = { new TipoMensajeCanalCondicionValor { Variable = "Pais", Valor = "AR" } } });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Tipos())
                vComponente.Insert(vTipo, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            long vId = vTipo.IdTipoMensajeCanal;
            long vIdEnlace = vTipo.TipoMensajeCanalCondicion.Single().IdTipoMensajeCanalCondicion;

            var vModelo = new TipoMensajeCanal { IdTipoMensajeCanal = vId, IdTipoMensaje = 1, IdEmpresa = 1 };
            // The update model keeps the configuration id but replaces its link with a new,
            // unsaved condition. That link has two values, one of which has an empty Valor.
            vModelo.TipoMensajeCanalCondicion.Add(new TipoMensajeCanalCondicion { Condicion = new Condicion { Codigo = "Monto > '100'" }, TipoMensajeCanalCondicionValor = { new TipoMensajeCanalCondicionValor { Variable = "Monto", Valor = "200" }, new TipoMensajeCanalCondicionValor { Variable = "Vacio", Valor = "" } } });
            using (var vComponente = Tipos())
            {
                Assert.Equal(1L, vComponente.GetTipoMensaje(1).IdTipoMensaje);
                Assert.Single(vComponente.GetAllTipoMensaje());
                Assert.True(vComponente.ExisteTipoMensajeCanal((int)vId));
                Assert.Equal(vIdCondicion, vComponente.GetTipoMensajeCanalByTipoMensaje(1).Single().TipoMensajeCanalCondicion.Single().IdCondicion);
                // The model takes the Empresa loaded by GetTipoMensajeCanal, which comes with its
                // Instalacion, as the next assertion shows.
                vModelo.Empresa = vComponente.GetTipoMensajeCanal(vId).Empresa;
                Assert.Equal(1L, vModelo.Empresa.Instalacion.IdEmpresaGenerica);
            }
            using (var vComponente = Tipos())
                vComponente.Update(vModelo, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "TipoMensajeCanal" && m.Metodo == "Update");
            // The original link id still exists but now points at the new condition's text, so
            // Update rewrote that link in place instead of adding another one.
            Assert.Equal("Monto > '100'", Escalar("SELECT c.Codigo FROM TipoMensajeCanalCondicion t JOIN Condicion c ON c.IdCondicion = t.IdCondicion WHERE t.IdTipoMensajeCanalCondicion = " + vIdEnlace));
            // The link holds only Monto=200 and the whole table has one row. The value with an
            // empty Valor was not stored, and the old Pais value was removed.
            Assert.Equal("Monto=200", Escalar("SELECT group_concat(Variable || '=' || Valor) FROM TipoMensajeCanalCondicionValor WHERE IdTipoMensajeCanalCondicion = " + vIdEnlace));
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM TipoMensajeCanalCondicionValor"));

            // DoDeleteTipoCanal removes the configuration together with its links and their
            // values, leaving all three tables empty.
            using (var vComponente = Tipos())
                vComponente.DoDeleteTipoCanal(vId, vValidaciones);
            Assert.Empty(vValidaciones);
            foreach (string vTabla in new[] { "TipoMensajeCanal", "TipoMensajeCanalCondicion", "TipoMensajeCanalCondicionValor" })
                Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM " + vTabla));
        }
    }
}
