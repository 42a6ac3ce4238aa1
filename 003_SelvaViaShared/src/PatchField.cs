namespace SelvaVia.Shared;

/// <summary>
/// A Gateway config.patch field with distinct omitted, set, and clear states.
/// The implicit conversions preserve ordinary assignment syntax; a null value
/// leaves the field omitted and a <see cref="PatchFieldClear"/> marks it cleared.
/// </summary>
public readonly struct PatchField<T>
{
    private static PatchField<T> ClearField { get; } = new(specified: true, clear: true, value: default);
    private readonly T? _value;

    private PatchField(bool specified, bool clear, T? value)
    {
        IsSpecified = specified;
        IsClear = clear;
        _value = value;
    }

    public bool IsSpecified { get; }
    public bool IsClear { get; }
    public bool HasValue => IsSpecified && !IsClear;
    /// <summary>
    /// Value is default both when the field is omitted and when it is cleared.
    /// </summary>
    public T? Value => _value;

    /// <summary>
    /// A null value gives default, which is omitted rather than cleared.
    /// </summary>
    public static PatchField<T> Set(T value)
        => value is null ? default : new PatchField<T>(specified: true, clear: false, value);

    /// <summary>
    /// Assigning null therefore leaves the field omitted; clearing needs a PatchFieldClear.
    /// </summary>
    public static implicit operator PatchField<T>(T? value)
        => Set(value!);

    public static implicit operator PatchField<T>(PatchFieldClear _)
        => ClearField;
}
