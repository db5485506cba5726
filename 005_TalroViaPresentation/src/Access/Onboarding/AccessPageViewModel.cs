using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access.Onboarding
{
    /// <summary>
    /// The common behaviour of every page of the sign-up wizard.
    ///
    /// A page holds the shared flow, asks it a question, and tells its shell when
    /// navigation has happened. It never speaks to the Server and never routes to
    /// another window — those are the shell's jobs, so a page can be tested as an
    /// ordinary object and the same page can be hosted first-run or in the embedded
    /// dashboard without changing.
    /// </summary>
    public abstract class AccessPageViewModel : LocalisedViewModel
    {
        /// <summary>
        /// Steps must hold exactly this many names; StepsName stays empty otherwise.
        /// </summary>
        public const int StepCount = 5;

        private readonly ILocaliser _localiser;
        private readonly IAccessSetupFlow _flow;

        protected AccessPageViewModel(IAccessSetupFlow flow, ILocaliser localiser)
        {
            ArgumentNullException.ThrowIfNull(flow);
            ArgumentNullException.ThrowIfNull(localiser);

            _flow = flow;
            _localiser = localiser;
        }

        /// <summary>
        /// Raised when the flow moved on, so the shell can change the page and reset
        /// the form it owns. Raising it on moving backwards too is deliberate: both
        /// directions change the page, and leaving the shell to guess which one is how
        /// a back button once deleted a typed business.
        /// </summary>
        public event EventHandler? Navigated;

        public IAccessSetupFlow Flow => _flow;

        protected ILocaliser Localiser => _localiser;

        public abstract int CurrentStep { get; }

        public IReadOnlyList<string> Steps { get; private set; } = Array.Empty<string>();

        public string StepsName
        {
            get
            {
                int number = this.CurrentStep;
                // Pages outside the numbered steps report 0 here, which gives an empty step name;
                // for example, step 5 of 5 reads its name from Steps[4].
                if (number < 1 || number > StepCount || this.Steps.Count is not StepCount)
                {
                    return string.Empty;
                }

                return this.Text(
                    AccessStringKeys.StepOf,
                    ("current", number.ToString(CultureInfo.InvariantCulture)),
                    ("total", StepCount.ToString(CultureInfo.InvariantCulture)),
                    ("name", this.Steps[number - 1]));
            }
        }

        public string BackLabel => this.Text(AccessStringKeys.Back);

        public string BackKey => this.Text(SignInStringKeys.KeyEscape);

        public string PrimaryKey => this.Text(SignInStringKeys.KeyEnter);

        public string ContinueLabel => this.Text(AccessOnboardingStringKeys.Continue);

        public void GoBack()
        {
            this.Apply(new AccessFlowEvent.Back());
        }

        public void UseDifferentAccount()
        {
            this.Apply(new AccessFlowEvent.UseDifferentAccount());
        }

        /// <summary>
        /// Every flow event from a page goes through here so Navigated is raised only when the flow
        /// accepted the step.
        /// </summary>
        protected AccessStep Apply(AccessFlowEvent @event)
        {
            AccessStep step = _flow.Apply(@event);
            this.RaiseNavigatedIf(step);
            return step;
        }

        protected void RaiseNavigatedIf(AccessStep step)
        {
            if (step.Accepted)
            {
                this.Navigated?.Invoke(this, EventArgs.Empty);
            }
        }

        protected string Text(ResourceKey key)
        {
            return _localiser.Text(key);
        }

        protected string Text(ResourceKey key, params (string Name, string Value)[] arguments)
        {
            // Argument names must be unique; a repeated name makes ToDictionary throw.
            IReadOnlyDictionary<string, string> values = arguments.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
            return _localiser.Text(key, values);
        }

        /// <summary>
        /// Recomputed on each resolve so the step names follow the current language.
        /// </summary>
        protected override void Resolve()
        {
            this.Steps =
            [
                this.Text(SignUpStringKeys.StepGoogle),
                this.Text(SignUpStringKeys.StepBusinessType),
                this.Text(SignUpStringKeys.StepCountry),
                this.Text(SignUpStringKeys.StepBusiness),
                this.Text(SignUpStringKeys.StepAdministrator),
            ];
        }
    }
}
