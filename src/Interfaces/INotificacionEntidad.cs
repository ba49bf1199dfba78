using System.Data.Common;
using SevenDatos;
using UtilesLogEntidad;

namespace Interfaces
{
    /// <summary>
    /// Receptor de los cambios de las entidades; lo entrega quien usa los componentes.
    /// </summary>
    public interface INotificacionEntidad
    {
        void AfterInsert(ModificacionesEntidades pModificacion, SevenAuthEntities pContexto, DbTransaction pTransaccion, bool pGuardar);
        void AfterUpdate(ModificacionesEntidades pModificacion, SevenAuthEntities pContexto, DbTransaction pTransaccion, bool pGuardar);
        void AfterDelete(ModificacionesEntidades pModificacion, SevenAuthEntities pContexto, DbTransaction pTransaccion, bool pGuardar);
    }
}
