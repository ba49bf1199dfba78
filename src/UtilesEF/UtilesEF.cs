/*
 * Builds audit records of entity changes for a DbContext: each CargarDatosEntidadADiccionario call
 * appends one ModificacionesEntidades, with key and field values, to the caller's list. Entities
 * tracked by the context are read from their ObjectStateEntry and keyed with GetEntityKeys; other
 * entities are read by reflection over the properties that EsEscalar accepts.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using UtilesLogEntidad;

namespace UtilesEF
{
    public class UtilesEF
    {
        public enum Metodos { Insert, Update, Delete };

        /// <summary>
        /// Agrega a pDiccionario el registro de auditoría de la entidad: en un Update, los campos modificados (todos si
        /// pSoloModificados es false o la entidad no está en el contexto); en un Insert o Delete, todos sus valores.
        /// </summary>
        public static void CargarDatosEntidadADiccionario<T>(DbContext pContexto, T pEntidad, Metodos pMetodo, List<ModificacionesEntidades> pDiccionario, string pPrograma, long? pIdUsuario, bool pSoloModificados)
        {
            ObjectStateEntry vEntrada;
            ObjectContext vObjectContext = ((IObjectContextAdapter)pContexto).ObjectContext;
            // GetObjectType unwraps an EF proxy type, so Entidad holds the entity class name
            // rather than the proxy's name.
            Type vTipo = ObjectContext.GetObjectType(pEntidad.GetType());
            var vModificacion = new ModificacionesEntidades { Entidad = vTipo.Name, Metodo = pMetodo.ToString(), Programa = pPrograma, IdUsuario = pIdUsuario, Fecha = DateTime.Now };

            // Relationship entries and entities the context doesn't track both take the reflection
            // branch.
            if (vObjectContext.ObjectStateManager.TryGetObjectStateEntry(pEntidad, out vEntrada) && !vEntrada.IsRelationship)
            {
                vModificacion.Clave = GetEntityKeys(vEntrada);
                // Old values only when the call is an Update and the entry is really Modified; an
                // Update on an Unchanged entry records no ValorAnterior.
                bool vConOriginales = pMetodo == Metodos.Update && vEntrada.State == EntityState.Modified;
                // A Deleted entry is read from OriginalValues.
                var vValores = vEntrada.State == EntityState.Deleted ? vEntrada.OriginalValues : vEntrada.CurrentValues;
                // Example: an Update where only Email changed gives one field, Email, with old and
                // new value; pSoloModificados false lists every field.
                IEnumerable<string> vCampos = vConOriginales && pSoloModificados
                    ? vEntrada.GetModifiedProperties()
                    : Enumerable.Range(0, vValores.FieldCount).Select(i => vValores.GetName(i));
                foreach (string vCampo in vCampos)
                {
                    vModificacion.Campos.Add(new CampoModificado
                    {
                        Nombre = vCampo,
                        ValorAnterior = vConOriginales ? vEntrada.OriginalValues[vCampo] : null,
                        ValorNuevo = vValores[vCampo]
                    });
                }
            }
            else
            {
                // Navigation properties are skipped, and no old values are known here.
                foreach (var vPropiedad in vTipo.GetProperties().Where(p => EsEscalar(p.PropertyType)))
                {
                    vModificacion.Campos.Add(new CampoModificado { Nombre = vPropiedad.Name, ValorNuevo = vPropiedad.GetValue(pEntidad) });
                    // Only a property named "Id" plus the type name, e.g. IdUsuario for Usuario,
                    // becomes the key; otherwise Clave stays unset.
                    if (vPropiedad.Name == "Id" + vTipo.Name)
                        vModificacion.Clave = vPropiedad.Name + "=" + vPropiedad.GetValue(pEntidad);
                }
            }
            pDiccionario.Add(vModificacion);
        }

        /// <summary>
        /// Devuelve las claves de la entrada como "Nombre=Valor" separadas por ";".
        /// </summary>
        public static string GetEntityKeys(ObjectStateEntry pEntrada)
        {
            // An entry without a key or key values gives an empty string.
            if (pEntrada.EntityKey == null || pEntrada.EntityKey.EntityKeyValues == null)
                return String.Empty;
            // A key IdUsuario 5 gives "IdUsuario=5"; composite keys are joined with ";".
            return String.Join(";", pEntrada.EntityKey.EntityKeyValues.Select(k => k.Key + "=" + k.Value));
        }

        private static bool EsEscalar(Type pTipo)
        {
            // Unwrapping Nullable lets int? or DateTime? count as scalar.
            Type vTipo = Nullable.GetUnderlyingType(pTipo) ?? pTipo;
            return vTipo.IsPrimitive || vTipo.IsEnum || vTipo == typeof(string) || vTipo == typeof(decimal) || vTipo == typeof(DateTime) || vTipo == typeof(Guid) || vTipo == typeof(byte[]);
        }
    }
}
