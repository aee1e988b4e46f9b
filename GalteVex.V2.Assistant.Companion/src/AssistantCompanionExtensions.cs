using System.Threading.Tasks;

namespace GalteVex.V2.Assistant.Companion {
	/// <summary>
	/// Adds the Companion domain one-liners to the Assistant Shell's
	/// <see cref="AssistantController"/>.
	/// </summary>
	public static class AssistantCompanionExtensions {

		/// <summary>
		/// Plays a <see cref="GuideScript"/> as a walkable assistant tour. Say
		/// (the Current Section) stays synchronized with every step, and
		/// <c>ActionId</c> steps are executed through the given executor.
		/// </summary>
		public static Task ShowGuideAsync(this AssistantController controller, GuideScript script, IGuideStepExecutor executor) {
			// The tour is built fresh on each call, so every showing starts from its own step
			// index; script and executor must be non-null or construction throws.
			return controller.ShowAsync(new GuideScriptTour(script, executor));
		}
	}
}
