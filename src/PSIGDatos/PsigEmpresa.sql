-- Tablas de la base de datos de una empresa (archivo SQLite) que usa SevenAuth: los permisos explotados
-- de cada usuario, que Rutina.ExportarPermisosAEmpresa escribe y ObtenerPermisosUsuario lee.
CREATE TABLE IF NOT EXISTS permisoaccionsistemaexplotado (
    idpermisoaccionsistemaexplotado INTEGER PRIMARY KEY AUTOINCREMENT,
    idusuario INTEGER NOT NULL,
    idaccionsistema INTEGER NOT NULL,
    controladorpsig TEXT COLLATE NOCASE,
    accionpsig TEXT COLLATE NOCASE,
    criterioauthaccion INTEGER NOT NULL,
    versionfila INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_permisoaccionsistemaexplotado_usuario ON permisoaccionsistemaexplotado (idusuario);
CREATE TABLE IF NOT EXISTS permisodatoexplotado (
    idpermisodatoexplotado INTEGER PRIMARY KEY AUTOINCREMENT,
    idusuario INTEGER NOT NULL,
    entidadcodigo TEXT COLLATE NOCASE,
    accion TEXT COLLATE NOCASE,
    indiceaccion INTEGER NOT NULL,
    valor TEXT COLLATE NOCASE,
    criterioauthpositivo INTEGER NOT NULL,
    versionfila INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_permisodatoexplotado_usuario ON permisodatoexplotado (idusuario, entidadcodigo);
-- Cola de procesos asincrónicos del PSIG (una fila por proceso pendiente), que leen y cancelan los manejadores
-- ManejadorEstandar / ManejadorNoEstandar por el nombre de la tabla.
CREATE TABLE IF NOT EXISTS colaprocesoasincronico (
    fila INTEGER PRIMARY KEY AUTOINCREMENT,
    proceso TEXT COLLATE NOCASE
);
