namespace EldeLor;

/// <summary>Resultado de una comprobación.</summary>
internal enum Resultado { Nada, Esperando, Lanzado }
