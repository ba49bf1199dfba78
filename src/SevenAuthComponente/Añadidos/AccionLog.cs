namespace SevenAuthComponente
{
    /// <summary>
    /// Qué hace cada fila de PermisoAccionSistemaLog / PermisoDatoLog (columna AccionLog) al exportarla
    /// a la base de datos de la empresa (Rutina.ExportarPermisosAEmpresa).
    /// </summary>
    public enum AccionLog
    {
        /// <summary>Agrega el permiso.</summary>
        Insert = 1,
        /// <summary>Quita el permiso igual al de la fila.</summary>
        Delete = 2,
        /// <summary>Quita todos los permisos del usuario.</summary>
        DeleteAll = 3,
        /// <summary>Quita los permisos del usuario sobre la entidad y acción, y su ausencia.</summary>
        DeleteAllByEntidadCodigoAndAccion = 4,
        /// <summary>Quita los permisos del usuario sobre la entidad y acción salvo $TODOS, y su ausencia.</summary>
        DeleteAllByEntidadCodigoAndAccionAndValorNotEqualAll = 5
    }
}
