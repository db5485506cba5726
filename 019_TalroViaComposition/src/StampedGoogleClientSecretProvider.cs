/*
 * Resolves the Google client secret from two sources in order: the build's stamped value first,
 * then the CLIENT_SECRET environment variable, both read afresh on each call.
 */
using System;
using TalroVia.Application.Licensing;

namespace TalroVia.Composition
{
    /// <summary>
    /// <see cref="IGoogleClientSecretProvider"/> backed by this build's stamped value, falling
    /// back to the CLIENT_SECRET environment variable; with neither set the secret is not
    /// configured.
    /// </summary>
    public sealed class StampedGoogleClientSecretProvider : IGoogleClientSecretProvider
    {
        private readonly Func<string?> stamped;
        private readonly Func<string?> environment;

        /// <summary>
        /// The parameterless constructor wires in the real sources, and the two-delegate
        /// constructor lets other sources be supplied.
        /// </summary>
        public StampedGoogleClientSecretProvider()
            : this(() => SystemIdentity.GoogleClientSecret, () => Environment.GetEnvironmentVariable("CLIENT_SECRET"))
        {
        }

        public StampedGoogleClientSecretProvider(Func<string?> stamped, Func<string?> environment)
        {
            this.stamped = stamped ?? throw new ArgumentNullException(nameof(stamped));
            this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public bool IsConfigured => Find() is not null;

        /// <summary>
        /// Throws the not-configured exception, naming both sources, when neither source yields a
        /// value.
        /// </summary>
        public string Read()
            => Find() ?? throw GoogleClientSecretUnavailableException.NotConfigured(
                "this build's BrarivanGoogleClientSecret stamp, or the CLIENT_SECRET environment variable");

        private string? Find()
        {
            var stampedValue = stamped();
            // A blank or whitespace-only stamp falls through to the environment, and values are
            // trimmed; for example a stamp of "  " with CLIENT_SECRET " abc " yields "abc".
            if (!string.IsNullOrWhiteSpace(stampedValue))
            {
                return stampedValue.Trim();
            }

            var envValue = environment();
            return string.IsNullOrWhiteSpace(envValue) ? null : envValue.Trim();
        }
    }
}
