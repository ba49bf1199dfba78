-- Esquema de la base SevenAuth para SQLite (que hace las veces de SQL Server).
-- Las columnas de texto comparan sin distinguir mayúsculas, como SQL Server.
-- Claves foráneas: sólo las que el código usa para que la base rechace un borrado
-- (un ParametroGlobal con valores, un AtributosConexion usado por una empresa, una Condicion usada).

CREATE TABLE Usuario (
    IdUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
    UsuarioPsig TEXT COLLATE NOCASE,
    Nombre TEXT COLLATE NOCASE,
    Apellido TEXT COLLATE NOCASE,
    Email TEXT COLLATE NOCASE,
    Password TEXT COLLATE NOCASE,
    Cultura TEXT COLLATE NOCASE,
    Tema TEXT COLLATE NOCASE,
    Hash TEXT COLLATE NOCASE,
    Rol INTEGER NOT NULL,
    EstadoRegistracion INTEGER NOT NULL,
    FechaRegistro TEXT NOT NULL,
    FechaPassword TEXT NOT NULL,
    IntentosLoginRealizados INTEGER NOT NULL,
    FechaUltimoIntento TEXT,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE UsuariosEliminados (
    IdUsuario INTEGER PRIMARY KEY,
    UsuarioPsig TEXT COLLATE NOCASE,
    Nombre TEXT COLLATE NOCASE,
    Apellido TEXT COLLATE NOCASE,
    Email TEXT COLLATE NOCASE,
    Password TEXT COLLATE NOCASE,
    Cultura TEXT COLLATE NOCASE,
    Tema TEXT COLLATE NOCASE,
    Hash TEXT COLLATE NOCASE,
    Rol INTEGER NOT NULL,
    EstadoRegistracion INTEGER NOT NULL,
    FechaRegistro TEXT NOT NULL,
    FechaPassword TEXT NOT NULL,
    IntentosLoginRealizados INTEGER NOT NULL,
    FechaUltimoIntento TEXT,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ConfiguracionUsuario (
    IdConfiguracionUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
    IdUsuario INTEGER NOT NULL,
    Parametro TEXT COLLATE NOCASE,
    ValorParametro TEXT COLLATE NOCASE,
    VigenciaDesde TEXT NOT NULL
);

CREATE TABLE Instalacion (
    IdInstalacion INTEGER PRIMARY KEY AUTOINCREMENT,
    Descripcion TEXT COLLATE NOCASE,
    IdEmpresaGenerica INTEGER NOT NULL,
    EncriptadoPM TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE InstalacionUsuario (
    IdInstalacion INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL,
    PRIMARY KEY (IdInstalacion, IdUsuario)
);

CREATE TABLE Empresa (
    IdEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    Descripcion TEXT COLLATE NOCASE,
    Cultura TEXT COLLATE NOCASE,
    Proveedor TEXT COLLATE NOCASE,
    CriterioAnteAusencia INTEGER NOT NULL,
    CriterioAnteContradiccion INTEGER NOT NULL,
    TrabajaBD INTEGER NOT NULL,
    DirectorioPsig TEXT COLLATE NOCASE,
    DuracionPassword INTEGER,
    OrigenODBC TEXT COLLATE NOCASE,
    TrabajaEnSeven INTEGER NOT NULL,
    NombreBiblioteca TEXT COLLATE NOCASE,
    UltimaAccion TEXT,
    UNCPsig TEXT COLLATE NOCASE,
    IdInstalacion INTEGER NOT NULL,
    NombreContexto TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE EmpresaUsuario (
    IdEmpresa INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL,
    EmpresaPrincipal INTEGER NOT NULL,
    ComAutoExec TEXT COLLATE NOCASE,
    URLInicial TEXT COLLATE NOCASE,
    CriterioAnteAusencia INTEGER,
    CriterioAnteContradiccion INTEGER,
    VersionFila INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (IdEmpresa, IdUsuario)
);

CREATE TABLE Conexion (
    Proveedor TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
    ConexionString TEXT COLLATE NOCASE
);

CREATE TABLE AtributosConexion (
    IdAtributoConexion INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT COLLATE NOCASE,
    Tipo INTEGER NOT NULL,
    Encriptado INTEGER NOT NULL
);

CREATE TABLE EmpresaAtributosConexion (
    IdEmpresa INTEGER NOT NULL,
    IdAtributoConexion INTEGER NOT NULL REFERENCES AtributosConexion (IdAtributoConexion),
    Valor TEXT COLLATE NOCASE,
    PRIMARY KEY (IdEmpresa, IdAtributoConexion)
);

CREATE TABLE Actualizador (
    IdActualizador INTEGER PRIMARY KEY AUTOINCREMENT,
    NombreClase TEXT COLLATE NOCASE,
    Concurrencia INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ActualizadorXEmpresa (
    IdEmpresa INTEGER NOT NULL,
    IdActualizador INTEGER NOT NULL,
    PRIMARY KEY (IdEmpresa, IdActualizador)
);

CREATE TABLE ServidoresActualizadores (
    IdServidoresActualizadores INTEGER PRIMARY KEY AUTOINCREMENT,
    IP TEXT COLLATE NOCASE,
    NombreMaquina TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE EmpresaActualizador (
    IdEmpresaActualizador INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    IdActualizador INTEGER NOT NULL,
    IdServidoresActualizadores INTEGER NOT NULL,
    EstadoLogico INTEGER NOT NULL,
    NotificacionCambioEstado INTEGER NOT NULL,
    Mensaje TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE RolEmpresa (
    IdRolEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    NombreRol TEXT COLLATE NOCASE,
    DescripcionRol TEXT COLLATE NOCASE,
    IdRolGenerico INTEGER,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE RolEmpresaUsuario (
    IdUsuario INTEGER NOT NULL,
    IdRolEmpresa INTEGER NOT NULL,
    EsBase INTEGER NOT NULL,
    MotivoCreate TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (IdUsuario, IdRolEmpresa)
);

CREATE TABLE AccionSistema (
    IdAccionSistema INTEGER PRIMARY KEY AUTOINCREMENT,
    Concepto TEXT COLLATE NOCASE,
    ControladorPsig TEXT COLLATE NOCASE,
    AccionPsig TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    EntidadBase TEXT COLLATE NOCASE,
    AccionGeneral INTEGER NOT NULL,
    AccionLinea INTEGER NOT NULL,
    AccionMarca INTEGER NOT NULL,
    AccionToolBar INTEGER NOT NULL,
    AccionMenu INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE RolEmpresaAccionSistema (
    IdRolEmpresa INTEGER NOT NULL,
    IdAccionSistema INTEGER NOT NULL,
    CriterioAuthAccionSistema INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (IdRolEmpresa, IdAccionSistema)
);

CREATE TABLE Defscom (
    IdDefscom INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE,
    EntidadBase TEXT COLLATE NOCASE,
    IdAccionSistema INTEGER NOT NULL,
    AccionGeneral INTEGER NOT NULL,
    AccionLinea INTEGER NOT NULL,
    AccionMarca INTEGER NOT NULL,
    AccionToolBar INTEGER NOT NULL,
    AccionPorDefecto INTEGER NOT NULL,
    IconoEnLinea INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Entidad (
    IdEntidad INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE,
    Consulta TEXT COLLATE NOCASE,
    ConsultaRelativity TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE UNIQUE INDEX UX_Entidad_Codigo ON Entidad (Codigo);

CREATE TABLE EntidadPsig (
    Entidad TEXT NOT NULL PRIMARY KEY COLLATE NOCASE
);

CREATE TABLE AccionEntidad (
    IdAccionEntidad INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEntidad INTEGER NOT NULL,
    Accion TEXT COLLATE NOCASE,
    IndiceAccion INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AccionEntidadRolEmpresa (
    IdAccionEntidadRolEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    IdRolEmpresa INTEGER NOT NULL,
    IdAccionEntidad INTEGER NOT NULL,
    CriterioAuthPositivo INTEGER,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AccionEntidadRolEmpresaDato (
    IdAccionEntidadRolEmpresa INTEGER NOT NULL,
    Valor TEXT NOT NULL COLLATE NOCASE,
    CriterioAuthPositivo INTEGER NOT NULL,
    PRIMARY KEY (IdAccionEntidadRolEmpresa, Valor)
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

CREATE TABLE PermisoAccionSistemaExplotado (
    IdPermisoAccionSistemaExplotado INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL,
    IdAccionSistema INTEGER NOT NULL,
    ControladorPsig TEXT COLLATE NOCASE,
    AccionPsig TEXT COLLATE NOCASE,
    CriterioAuthAccionSistema INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE PermisoDatoExplotado (
    IdPermisoDatoExplotado INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL,
    EntidadCodigo TEXT COLLATE NOCASE,
    Accion TEXT COLLATE NOCASE,
    Valor TEXT COLLATE NOCASE,
    IndiceAccion INTEGER NOT NULL,
    CriterioAuthPositivo INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Semaforo (
    IdSemaforo INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT NOT NULL COLLATE NOCASE,
    Fecha TEXT,
    IdEmpresa INTEGER,
    IdUsuario INTEGER
);

CREATE UNIQUE INDEX UX_Semaforo_Codigo ON Semaforo (Codigo);

CREATE TABLE Sesion (
    IdSesion INTEGER PRIMARY KEY AUTOINCREMENT,
    IdUsuario INTEGER NOT NULL,
    IdEmpresa INTEGER NOT NULL,
    Email TEXT COLLATE NOCASE,
    IpPublica TEXT COLLATE NOCASE,
    TerminalPsig TEXT COLLATE NOCASE,
    TipoAcceso TEXT COLLATE NOCASE,
    InformacionTipoAcceso TEXT COLLATE NOCASE,
    SistemaOperarivo TEXT COLLATE NOCASE,
    UserAgentJSON TEXT COLLATE NOCASE,
    FechaLogueo TEXT NOT NULL,
    UltimaAccion TEXT NOT NULL
);

CREATE TABLE SesionHistorica (
    IdSesion INTEGER PRIMARY KEY,
    IdUsuario INTEGER NOT NULL,
    IdEmpresa INTEGER NOT NULL,
    Email TEXT COLLATE NOCASE,
    IpPublica TEXT COLLATE NOCASE,
    TerminalPsig TEXT COLLATE NOCASE,
    TipoAcceso TEXT COLLATE NOCASE,
    InformacionTipoAcceso TEXT COLLATE NOCASE,
    SistemaOperarivo TEXT COLLATE NOCASE,
    UserAgentJSON TEXT COLLATE NOCASE,
    FechaLogueo TEXT NOT NULL,
    UltimaAccion TEXT NOT NULL
);

CREATE TABLE AccionesLog (
    IdAccionesLog INTEGER PRIMARY KEY AUTOINCREMENT,
    IdProceso TEXT COLLATE NOCASE,
    Fecha TEXT NOT NULL,
    StringPK TEXT COLLATE NOCASE,
    TipoMensaje TEXT COLLATE NOCASE,
    Subproceso TEXT COLLATE NOCASE,
    MensajeIdiomaUsuario TEXT COLLATE NOCASE
);

CREATE TABLE AccionesLogUsuario (
    IdAccionesLogUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
    IdProceso TEXT COLLATE NOCASE,
    IdSesion INTEGER NOT NULL,
    IdEmpresa INTEGER NOT NULL,
    Fecha TEXT NOT NULL,
    ControladorAccion TEXT COLLATE NOCASE,
    Accion TEXT COLLATE NOCASE,
    UsuarioPsig7 INTEGER NOT NULL
);

CREATE TABLE ParametroGlobal (
    IdParametroGlobal INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Descripcion TEXT COLLATE NOCASE,
    Clasificacion TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ParametroGlobalEmpresaUsuario (
    IdParametroGlobal INTEGER NOT NULL REFERENCES ParametroGlobal (IdParametroGlobal),
    IdEmpresa INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL DEFAULT 0,
    IdTerminal INTEGER NOT NULL DEFAULT 0,
    Valor TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal)
);

CREATE TABLE ParametroGlobalSesionEmpresa (
    IdSesion INTEGER NOT NULL,
    IdEmpresa INTEGER NOT NULL,
    IdParametroGlobal INTEGER NOT NULL,
    Valor TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (IdSesion, IdEmpresa, IdParametroGlobal)
);

CREATE TABLE Terminal (
    IdTerminal INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    Nombre TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Traduccion (
    IdTraduccion INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE,
    Cultura TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    TipoTraduccion TEXT COLLATE NOCASE
);

CREATE TABLE Iconos (
    IdIcono INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    Funcionalidad TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    Imagen TEXT
);

CREATE TABLE PSIGMenuUsuario (
    IdMenu INTEGER PRIMARY KEY AUTOINCREMENT,
    TipoMenu TEXT COLLATE NOCASE,
    IdEmpresa INTEGER NOT NULL,
    IdMenuPadre INTEGER,
    Orden INTEGER NOT NULL,
    Data TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    PalabrasClaves TEXT COLLATE NOCASE,
    IdAccionSistema INTEGER,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE PSIGRecursos (
    IdPSIGRecurso INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    Tipo TEXT COLLATE NOCASE,
    Recurso TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    LargoArchivo INTEGER,
    Dato BLOB
);

CREATE TABLE Menu (
    IdMenu INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE,
    IdEmpresa INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Padnom (
    IdPadnom INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE,
    IdEmpresa INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Canal (
    IdCanal INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE,
    Descripcion TEXT COLLATE NOCASE,
    Implementacion TEXT COLLATE NOCASE,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE CanalEmpresa (
    IdCanal INTEGER NOT NULL,
    IdEmpresa INTEGER NOT NULL,
    PRIMARY KEY (IdCanal, IdEmpresa)
);

CREATE TABLE CanalMetadata (
    IdCanalMetadata INTEGER PRIMARY KEY AUTOINCREMENT,
    IdCanal INTEGER NOT NULL,
    Codigo TEXT COLLATE NOCASE,
    Texto TEXT COLLATE NOCASE,
    Formato TEXT COLLATE NOCASE,
    Tipo TEXT COLLATE NOCASE,
    Encriptado INTEGER NOT NULL,
    MinOccurs INTEGER NOT NULL,
    MaxOccurs INTEGER NOT NULL,
    Largo INTEGER,
    MetadataType INTEGER NOT NULL,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ArchivoMsg (
    IdArchivo INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT COLLATE NOCASE,
    ContentType TEXT COLLATE NOCASE,
    Valor BLOB
);

CREATE TABLE CanalMetadataValor (
    IdCanalMetadataValor INTEGER PRIMARY KEY AUTOINCREMENT,
    IdCanalMetadata INTEGER NOT NULL,
    Ocurrencia INTEGER NOT NULL,
    Valor TEXT COLLATE NOCASE,
    IdArchivo INTEGER
);

CREATE TABLE CanalMetadataHistorial (
    IdCanalMetadata INTEGER NOT NULL,
    Fecha TEXT NOT NULL,
    Valor TEXT COLLATE NOCASE,
    IdArchivo INTEGER,
    PRIMARY KEY (IdCanalMetadata, Fecha)
);

CREATE TABLE MensajeGenerado (
    IdMensajeGenerado INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa INTEGER NOT NULL,
    IdCanal INTEGER NOT NULL,
    FechaHoraEnviados TEXT,
    VersionFila INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE MensajeGeneradoValor (
    IdMensajeGeneradoValor INTEGER PRIMARY KEY AUTOINCREMENT,
    IdMensajeGenerado INTEGER NOT NULL,
    IdCanalMetadata INTEGER NOT NULL,
    Valor TEXT COLLATE NOCASE,
    IdArchivo INTEGER
);

CREATE TABLE MensajeGeneradoCola (
    IdMensajeGenerado INTEGER PRIMARY KEY
);

CREATE TABLE MensajeGeneradoPsig (
    IdMensajeGeneradoPsig INTEGER PRIMARY KEY AUTOINCREMENT,
    IdProceso TEXT COLLATE NOCASE,
    IdEmpresa INTEGER NOT NULL,
    IdSesion INTEGER NOT NULL,
    IdUsuario INTEGER NOT NULL,
    Origen TEXT COLLATE NOCASE,
    TextoMensaje TEXT COLLATE NOCASE,
    FechaHora TEXT NOT NULL
);

CREATE TABLE MensajeGeneradoPsigCola (
    IdMensajeGeneradoPsig INTEGER PRIMARY KEY
);

CREATE TABLE Condicion (
    IdCondicion INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT COLLATE NOCASE
);

CREATE TABLE TipoMensaje (
    IdTipoMensaje INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE TipoMensajeCanal (
    IdTipoMensajeCanal INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTipoMensaje INTEGER NOT NULL,
    IdEmpresa INTEGER NOT NULL
);

CREATE TABLE TipoMensajeCanalCondicion (
    IdTipoMensajeCanalCondicion INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTipoMensajeCanal INTEGER NOT NULL,
    IdCondicion INTEGER NOT NULL REFERENCES Condicion (IdCondicion)
);

CREATE TABLE TipoMensajeCanalCondicionValor (
    IdTipoMensajeCanalCondicionValor INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTipoMensajeCanalCondicion INTEGER NOT NULL,
    Variable TEXT COLLATE NOCASE,
    Valor TEXT COLLATE NOCASE
);

-- Catálogos que el código busca por nombre.

-- Parámetros globales (ParametroGetPorNombre); sus valores van en ParametroGlobalEmpresaUsuario.
INSERT INTO ParametroGlobal (Nombre) VALUES ('CanalEnvioMail');
INSERT INTO ParametroGlobal (Nombre) VALUES ('CantidadAccionesPorSesion');
INSERT INTO ParametroGlobal (Nombre) VALUES ('CantidadLineasVisualizar');
INSERT INTO ParametroGlobal (Nombre) VALUES ('CriterioAnteAusencia');
INSERT INTO ParametroGlobal (Nombre) VALUES ('CriterioAnteContradiccion');
INSERT INTO ParametroGlobal (Nombre) VALUES ('CulturaInstalacion');
INSERT INTO ParametroGlobal (Nombre) VALUES ('IntentosBloqueoRegistro');
INSERT INTO ParametroGlobal (Nombre) VALUES ('IntentosLoginPosibles');
INSERT INTO ParametroGlobal (Nombre) VALUES ('MinutosBlockeoLoginError');
INSERT INTO ParametroGlobal (Nombre) VALUES ('MinutosExpiracionSesion');
INSERT INTO ParametroGlobal (Nombre) VALUES ('numero');
INSERT INTO ParametroGlobal (Nombre) VALUES ('mayuscula');
INSERT INTO ParametroGlobal (Nombre) VALUES ('minuscula');
INSERT INTO ParametroGlobal (Nombre) VALUES ('simbolo');
INSERT INTO ParametroGlobal (Nombre) VALUES ('largo minimo');

-- Atributos de conexión de las empresas: Tipo 1, atributo del controlador; Tipo 2, variable del PSIG.
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('Database', 1, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('initial catalog', 1, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('OdbcNombre', 1, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('user id', 1, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('uid', 1, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('password', 1, 1);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('BaseDatos', 2, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('Instancia', 2, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('Servidor', 2, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('DLLS_CLIENTE', 2, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('VERSION_PSIG', 2, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('CODIGO_EMPRESA', 2, 0);
INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('AdministradorDblink', 2, 0);

-- Proveedores de base de datos de empresa (el de las bases SQLite).
INSERT INTO Conexion (Proveedor, ConexionString) VALUES ('System.Data.SQLite', 'Data Source=');
