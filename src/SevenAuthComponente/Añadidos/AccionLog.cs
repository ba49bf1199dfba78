namespace SevenAuthComponente
{
    /// <summary>
    /// Qué hace cada fila de PermisoAccionSistemaLog / PermisoDatoLog (columna AccionLog) al exportarla
    /// a la base de datos de la empresa (Rutina.ExportarPermisosAEmpresa).
    /// </summary>
    public static class AccionLog
    {
        /// <summary>Agrega el permiso.</summary>
        public const int Insert = 1;
        /// <summary>Quita el permiso igual al de la fila.</summary>
        public const int Delete = 2;
        /// <summary>Quita todos los permisos del usuario.</summary>
        public const int DeleteAll = 3;
        /// <summary>Quita los permisos del usuario sobre la entidad y acción, y su ausencia.</summary>
        public const int DeleteAllByEntidadCodigoAndAccion = 4;
        /// <summary>Quita los permisos del usuario sobre la entidad y acción salvo $TODOS, y su ausencia.</summary>
        public const int DeleteAllByEntidadCodigoAndAccionAndValorNotEqualAll = 5;
    }
}
