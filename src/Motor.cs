namespace AdministradorDatos;

/// <summary>
/// Database engines a connection can target: PostgreSQL or SQL Server.
/// </summary>
enum Motor { Postgres, SqlServer }
