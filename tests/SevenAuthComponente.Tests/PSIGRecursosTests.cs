/*
 * Checks ComponentePSIGRecursos against three seeded rows, each holding a resource name, a
 * description and its bytes. Two rows belong to company 2 and one to company 3, and both companies
 * have a logo.png. The first test covers the read methods and how each scopes by company. The
 * second runs insert, lookups, update, delete and an update of the deleted row, and checks that
 * the update notice records the key and the old field value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class PSIGRecursosTests : ActualizadoresMenusBase
    {
        public PSIGRecursosTests()
        {
            // LargoArchivo in each seeded row matches the byte count of its Dato.
            Ejecutar(@"INSERT INTO PSIGRecursos (IdPSIGRecurso, IdEmpresa, Tipo, Recurso, Descripcion, LargoArchivo, Dato) VALUES
 (1, 2, 'Imagen', 'logo.png', 'Logo de Norte', 3, X'010203'), (2, 2, 'Texto', 'pie.txt', 'Pie de página', 2, X'4F4B'), (3, 3, 'Imagen', 'logo.png', 'Logo de Sur', 1, X'FF');");
        }

        private ComponentePSIGRecursos Recursos()
        {
            return new ComponentePSIGRecursos(ConnectionString) { Notificacion = Notificacion };
        }

        [Fact]
        public void RecursosDeLaEmpresaPorElManejador()
        {
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            using (var vComponente = Recursos())
            {
                var vAmbiente = Ambiente(vContexto, 2);
                // MenusGet returns only company 2's resources, 1 and 2, in id order, since the
                // array is compared without sorting.
                Assert.Equal(new long[] { 1, 2 }, vComponente.MenusGet(vAmbiente, 0, "Menu", 1).ListaPSIGRecursos.Select(r => r.IdPsigRecurso).ToArray());
                var vLista = vComponente.RecursosGetAll(vAmbiente, 1).ListaPSIGRecursos;
                Assert.Equal(new[] { "logo.png", "pie.txt" }, vLista.Select(r => r.Recurso).ToArray());
                // The stored bytes come back unchanged.
                Assert.Equal(new byte[] { 1, 2, 3 }, vLista[0].Dato);
                // MenusGetAllDB lists every company's rows, with company 3's row last.
                var vTodos = vComponente.MenusGetAllDB(vAmbiente, 1);
                Assert.Equal(new long[] { 2, 2, 3 }, vTodos.Select(r => r.IdEmpresa).ToArray());
                Assert.Equal(3L, vTodos[0].LargoArchivo);
                // GetPSIGListaPSIGRecursos takes a company id directly. Company 1 has no rows, so
                // the result is an empty list rather than null.
                Assert.Equal(new[] { "Logo de Sur" }, vComponente.GetPSIGListaPSIGRecursos(3).ListaPSIGRecursos.Select(r => r.Descripcion).ToArray());
                Assert.Empty(vComponente.GetPSIGListaPSIGRecursos(1).ListaPSIGRecursos);
            }
        }

        [Fact]
        public void InsertarModificarYEliminarUnRecurso()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            using (var vComponente = Recursos())
                vId = vComponente.Insert(new PSIGRecursos { IdEmpresa = 3, Tipo = "Texto", Recurso = "encabezado.txt", Descripcion = "Encabezado", LargoArchivo = 2, Dato = new byte[] { 72, 73 } }, vValidaciones, "Prueba").IdPSIGRecurso;
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "PSIGRecursos" && m.Metodo == "Insert");

            using (var vComponente = Recursos())
            {
                Assert.Equal("Encabezado", vComponente.RecursoGet(vId).Descripcion);
                // Lookup by name finds the new row, and an unknown name gives null.
                Assert.Equal(vId, vComponente.RecursoGet("encabezado.txt").IdPSIGRecurso);
                Assert.Null(vComponente.RecursoGet("otro.txt"));
            }

            using (var vComponente = Recursos())
                vComponente.Update(new PSIGRecursos { IdPSIGRecurso = vId, IdEmpresa = 3, Tipo = "Texto", Recurso = "encabezado.txt", Descripcion = "Encabezado de Sur", LargoArchivo = 1, Dato = new byte[] { 72 } }, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            // Single also proves that exactly one Update notice was raised. It carries the key as
            // "IdPSIGRecurso=" plus the id, and the Descripcion before the change.
            var vCambio = Notificacion.Recibidas.Single(m => m.Entidad == "PSIGRecursos" && m.Metodo == "Update");
            Assert.Equal("IdPSIGRecurso=" + vId, vCambio.Clave);
            Assert.Equal("Encabezado", vCambio.Campos.Single(c => c.Nombre == "Descripcion").ValorAnterior);
            Assert.Equal("Encabezado de Sur|1", Escalar("SELECT Descripcion || '|' || LargoArchivo FROM PSIGRecursos WHERE IdPSIGRecurso = " + vId));

            using (var vComponente = Recursos())
                vComponente.Delete(vComponente.RecursoGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "PSIGRecursos" && m.Metodo == "Delete");
            // The count is back to the three seeded rows.
            Assert.Equal(3L, Escalar("SELECT COUNT(*) FROM PSIGRecursos"));

            // Updating the deleted id is reported as one validation instead of an exception.
            using (var vComponente = Recursos())
                vComponente.Update(new PSIGRecursos { IdPSIGRecurso = vId, IdEmpresa = 3, Recurso = "encabezado.txt" }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);
        }
    }
}
