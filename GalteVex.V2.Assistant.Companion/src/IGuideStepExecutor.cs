using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Assistant.Companion {

	/// <summary>
	/// Host-specific execution of a guide script's action steps. The Assistant
	/// Shell never interprets <see cref="GuideStep.ActionId"/> itself; that
	/// stays here, with the domain that owns the meaning.
	/// </summary>
	public interface IGuideStepExecutor {
		/// <summary>
		/// Executes the step's action (if any) and returns an optional control
		/// name the assistant should point at after the action.
		/// </summary>
		Task<string> ExecuteAsync(GuideStep step, CancellationToken cancellationToken = default);
	}
}
