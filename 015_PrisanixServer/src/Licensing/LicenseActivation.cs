using System;

namespace Prisanix.Licensing;

/// <summary>
/// Installs a licence file on this machine.
/// </summary>
public static class LicenseActivation
{
	/// <summary>
	/// Checks the licence as one that is needed (more documents than the free count) and stores it
	/// only when its signature is valid.
	/// </summary>
	public static LicenseEvaluation SaveIfSignatureValid(string licenseXml)
	{
		var evaluation = LicenseEvaluator.Evaluate(LicenseEvaluator.FreeDocumentCount + 1, licenseXml, HardwareIdProvider.GetCurrent(), DateTime.UtcNow);
		if (evaluation.SignatureValid)
			LicenseFileStore.Save(licenseXml);

		return evaluation;
	}
}
