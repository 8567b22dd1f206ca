namespace AdministradorDatos;

/// <summary>
/// Three kinds of button: Principal, Cerrar and Normal.
/// </summary>
enum TipoBoton { Principal, Cerrar, Normal }
