namespace Production.Services.Cloud;

using System;

/// <summary>Échec typé d'une lecture ou d'une écriture Supabase, avec le code serveur s'il est connu.</summary>
public sealed class SupabaseReadException : Exception
{
    public SupabaseReadExceptionKind Kind { get; }

    public string? ServerCode { get; }

    public SupabaseReadException(SupabaseReadExceptionKind kind, string message, string? serverCode = null)
        : base(message)
    {
        Kind = kind;
        ServerCode = serverCode;
    }

    /// <summary>
    /// This overload leaves ServerCode null.
    /// </summary>
    public SupabaseReadException(SupabaseReadExceptionKind kind, string message, Exception inner)
        : base(message, inner)
    {
        Kind = kind;
    }
}
