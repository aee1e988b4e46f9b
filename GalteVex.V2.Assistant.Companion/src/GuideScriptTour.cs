using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalteVex.V2.Assistant.Companion {

	/// <summary>
	/// Walks an authored <see cref="GuideScript"/> as an <see cref="IAssistantTour"/>:
	/// Say is the current step's <c>say</c>, <c>next</c> moves along, and a step's
	/// action is executed through the provided <see cref="IGuideStepExecutor"/>.
	/// </summary>
	public sealed class GuideScriptTour : IAssistantTour {
		private readonly GuideScript _script;
		private readonly IGuideStepExecutor _executor;
		private int _index;

		public GuideScriptTour(GuideScript script, IGuideStepExecutor executor) {
			this._script = script ?? throw new ArgumentNullException(nameof(script));
			this._executor = executor ?? throw new ArgumentNullException(nameof(executor));
		}

		public Task StartAsync() {
			this._index = 0;
			return Task.CompletedTask;
		}

		private GuideStep Current {
			get {
				// Guards an empty script or a stale index; callers see null Say and no actions
				// rather than an exception.
				if (this._index < 0 || this._index >= this._script.Steps.Count) {
					return null;
				}
				return this._script.Steps[this._index];
			}
		}

		public string Title {
			get { return this._script.Title; }
		}

		// The Current Section for this step — kept in sync as `next`/`back` move.
		public string SectionText {
			get { return this.Current?.Say; }
		}

		public string PositionText {
			get {
				if (this._script.Steps.Count <= 0) {
					return null;
				}
				// Index is zero-based, so the first of three steps reads "Step 1 of 3".
				return "Step " + (this._index + 1) + " of " + this._script.Steps.Count;
			}
		}

		public bool CanGoPrevious {
			get { return this._index > 0; }
		}

		public bool CanGoNext {
			// On an empty script Count - 1 is -1, so this stays false and NextAsync never moves.
			get { return this._index < this._script.Steps.Count - 1; }
		}

		public IReadOnlyList<AssistantAction> Actions {
			get {
				var step = this.Current;
				// Steps without a control or an action get no button.
				if (step == null || (step.Control == null && step.ActionId == null)) {
					return Array.Empty<AssistantAction>();
				}
				return new[] { new AssistantAction(step.ActionLabel ?? "Show me", "guide", step) };
			}
		}

		public Task PreviousAsync() {
			if (this.CanGoPrevious) {
				this._index--;
			}
			return Task.CompletedTask;
		}

		public Task NextAsync() {
			if (this.CanGoNext) {
				this._index++;
			}
			return Task.CompletedTask;
		}

		public async Task<AssistantActionResult> PerformAsync(AssistantAction action) {
			// Actions from other sources carry no GuideStep tag and get no gesture.
			if (!(action.Tag is GuideStep step)) {
				return new AssistantActionResult(null, AssistantGesture.None);
			}
			// Point at the control returned by the executor, or else the step's own control.
			var carried = await this._executor.ExecuteAsync(step);
			return new AssistantActionResult(carried ?? step.Control, AssistantGesture.Attend);
		}
	}
}
