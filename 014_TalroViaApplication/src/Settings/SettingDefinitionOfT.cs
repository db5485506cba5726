using TalroVia.Application.Security;

namespace TalroVia.Application.Settings;

/// <summary>
/// A catalogued setting whose read and write are typed.
/// </summary>
/// <typeparam name="T">The CLR type of the setting's value.</typeparam>
public sealed class SettingDefinition<T> : SettingDefinition
{
    /// <summary>The value a fresh database shows — and the value reset returns a row to.</summary>
    public T Default { get; }

    private readonly Func<SettingValue, T> read;
    private readonly Func<T, SettingValue> write;

    internal SettingDefinition(
        string id,
        SettingValueKind kind,
        SettingGroup group,
        SettingScope narrowestScope,
        PermissionKey permission,
        ConsequenceClass consequence,
        SettingTier tier,
        T shippedDefault,
        Func<SettingValue, T> read,
        Func<T, SettingValue> write,
        bool restartRequired = false,
        bool selfServiceAtUserScope = false,
        IReadOnlyList<string>? options = null,
        Func<SettingValue, bool>? validate = null)
        : base(id, kind, group, narrowestScope, permission, consequence, tier, restartRequired, selfServiceAtUserScope, options ?? [], validate)
    {
        // Read and write must round-trip, because the stored default comes from write and typed
        // reads come from read.
        this.read = read;
        this.write = write;
        Default = shippedDefault;
        // The stored default is made once here from the typed default, so the two always describe
        // the same value; the rescaler compares stored numbers against this typed default.
        ShippedDefault = write(shippedDefault);
    }

    /// <inheritdoc />
    public override SettingValue ShippedDefault { get; }

    /// <summary>Returns the typed value of <paramref name="value"/>.</summary>
    public T Read(SettingValue value) => read(value);

    /// <summary>Returns <paramref name="value"/> as a stored <see cref="SettingValue"/>.</summary>
    public SettingValue Write(T value) => write(value);
}
