/*
 * Lists actual wizard ids and marks a wizard finished by its id.
 */
namespace Prisanix.Services
{
	public interface IWizardService
	{
		string[] GetActualWizards();
		void FinishWizard(string id);
	}
}
