-- Esquema de la base SevenAuth para SQLite (que hace las veces de SQL Server).
-- Las columnas de texto comparan sin distinguir mayúsculas, como SQL Server.

CREATE TABLE Usuario (
    IdUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
    UsuarioPsig TEXT COLLATE NOCASE,
    Nombre TEXT COLLATE NOCASE,
    Apellido TEXT COLLATE NOCASE
);

CREATE TABLE Iconos (
    IdIcono INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    Funcionalidad TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    Imagen TEXT
);

CREATE TABLE Traduccion (
    IdTraduccion INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE,
    Cultura TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    TipoTraduccion TEXT COLLATE NOCASE
);

CREATE TABLE ParametroGlobal (
    IdParametroGlobal INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Descripcion TEXT COLLATE NOCASE,
    Clasificacion TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ParametroGlobalEmpresaUsuario (
    IdParametroGlobalEmpresaUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
    IdParametroGlobal INTEGER NOT NULL REFERENCES ParametroGlobal (IdParametroGlobal),
    IdEmpresa INTEGER NOT NULL,
    IdUsuario INTEGER,
    IdTerminal INTEGER,
    Valor TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE PermisoAccionSistemaLog (
    IdPermisoAccionSistemaLog INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL,
    IdAccionSistema INTEGER NOT NULL,
    ControladorPsig TEXT COLLATE NOCASE,
    AccionPsig TEXT COLLATE NOCASE,
    CriterioAuthAccionSistema INTEGER NOT NULL,
    AccionLog INTEGER NOT NULL
);

CREATE TABLE PermisoDatoLog (
    IdPermisoDatoLog INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL,
    EntidadCodigo TEXT COLLATE NOCASE,
    Accion TEXT COLLATE NOCASE,
    Valor TEXT COLLATE NOCASE,
    IndiceAccion INTEGER NOT NULL,
    CriterioAuthPositivo INTEGER NOT NULL,
    AccionLog INTEGER NOT NULL
);
