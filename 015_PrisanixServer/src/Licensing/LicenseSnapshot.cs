/*
 * Copies a licence evaluation into the form the screens show, passing the fields through and
 * turning the nullable expiry into a short date in the current culture.
 */
using System;
using System.Globalization;

namespace Prisanix.Licensing;

/// <summary>
/// The licence state as the screens show it (the expiry date already formatted).
/// </summary>
[Serializable]
public class LicenseSnapshot
{
	public bool IsLicensed { get; set; }

	public bool RequiresLicense { get; set; }

	public string Status { get; set; }

	public string HardwareId { get; set; }

	/// <summary>
	/// Null when the evaluation set no expiry, as for anything but a subscription licence whose
	/// date parsed.
	/// </summary>
	public string ExpiresAt { get; set; }

	public static LicenseSnapshot FromEvaluation(LicenseEvaluation evaluation)
	{
		// A null evaluation yields a null snapshot.
		if (evaluation == null)
			return null;

		return new LicenseSnapshot
		{
			IsLicensed = evaluation.IsLicensed,
			RequiresLicense = evaluation.RequiresLicense,
			Status = evaluation.Status,
			HardwareId = evaluation.HardwareId,
			ExpiresAt = evaluation.ExpiresAt?.ToString("d", CultureInfo.CurrentCulture)
		};
	}
}
