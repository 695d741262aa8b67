namespace CalraVo.Client.Storage;

/// <summary>
/// Art des aufgetretenen Konflikts. Reine Anzeige-Grundlage.
/// </summary>
public enum ConflictKind
{
    /// <summary>
    /// First member, so it has the value zero and is what any default or uninitialized ConflictKind
    /// holds. Keep it first, since moving it would make a zero-valued kind read as one of the real
    /// conflicts below.
    /// </summary>
    Unspecified,

    /// <summary>Lokaler offener Write-Through-Versuch verlor gegen den neueren Server-Zustand.</summary>
    FieldOverridden,

    /// <summary>Lokales Löschen eines bearbeiteten Objekts; der neuere Server-Zustand blieb erhalten.</summary>
    LocalDeleteOverridden,

    /// <summary>Lokaler offener Editierversuch gegen ein bereits vom Server gelöschtes Objekt.</summary>
    RemoteDeleteResurrected,

    /// <summary>Server-Zustand nicht entschlüsselbar: kein Klartext-Cache.</summary>
    Undecryptable,

    /// <summary>Datensatz von einem neueren Schema-Release bearbeitet.</summary>
    TooNewToEdit,

    /// <summary>Explizit abgelehnter Server-Write.</summary>
    Rejected,

    /// <summary>Eine offene, durch eine erfolgreiche Kollektion erledigte Löschung traf auf eine neue gleiche Identität.</summary>
    RecreatedAfterCollection,
}
