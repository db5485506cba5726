/*
 * Reads and writes a user's interface language through the settings service, keyed by the
 * interface-language catalog entry at user scope for that user's id.
 */
using System;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Composition
{
    /// <summary>
    /// Stores the interface language as a user-scope SettingsCatalog.InterfaceLanguage value,
    /// one value per user.
    /// </summary>
    public sealed class SettingsInterfaceLanguageStore : IInterfaceLanguageStore
    {
        private readonly SettingsService settings;

        public SettingsInterfaceLanguageStore(SettingsService settings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public bool TryRead(Guid user, out LanguageTag language)
        {
            SettingValue? value = settings.StoredAt(
                new SettingKey(SettingsCatalog.InterfaceLanguage.Id, SettingScope.User, user));
            // Only a stored text value counts; a missing value or one of another kind returns
            // false with the default tag.
            if (value is { Kind: SettingValueKind.Text })
            {
                language = LanguageTag.For(value.Value.AsText());
                return true;
            }

            language = default;
            return false;
        }

        public void Write(Guid user, LanguageTag language)
        {
            // The tag's Value string is what gets stored, and TryRead turns it back into a tag
            // through LanguageTag.For.
            settings.SetOwnPreference(user, SettingsCatalog.InterfaceLanguage, language.Value);
        }
    }
}
