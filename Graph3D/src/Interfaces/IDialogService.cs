/*
 * Abstracts an asynchronous message dialog that takes three button captions and reports the chosen
 * button as a DialogResult.
 */
using System.Threading.Tasks;

namespace Graph3D.Interfaces
{
	public enum DialogResult
	{
		None, Primary, Secondary
    }

	public interface IDialogService
	{
		Task<DialogResult> ShowMessageAsync(string title, string message, string primaryButton, string secondaryButton, string closeButton);
	}
}
