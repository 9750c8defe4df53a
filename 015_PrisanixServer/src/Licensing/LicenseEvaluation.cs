using System;

namespace Prisanix.Licensing;

/// <summary>
/// The outcome of one licence evaluation: whether the configuration needs a licence, whether the
/// licence file's signature verified, and the resulting state.
/// </summary>
[Serializable]
public class LicenseEvaluation
{
	public bool IsLicensed { get; set; }

	public bool RequiresLicense { get; set; }

	public bool SignatureValid { get; set; }

	/// <summary>
	/// NotRequired, Missing, InvalidXml, InvalidSignature, HardwareMismatch, Expired, Hardware or
	/// Subscription.
	/// </summary>
	public string Status { get; set; }

	public string HardwareId { get; set; }

	public DateTime? ExpiresAt { get; set; }

	public int DocumentCount { get; set; }
}
