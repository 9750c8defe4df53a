/*
 * Computes the license state from the document count (0 when any link is null), the stored license
 * file, this machine's hardware id and the current UTC time, and publishes it to the context.
 * Install saves a new license only after its signature checks out, then re-evaluates with the
 * stored file.
 */
using System;
using Prisanix.Licensing;

namespace Prisanix.Server.Licensing;

public static class ServerLicense
{
	// Evaluates the license and publishes the result to the context's runtime state.
	public static LicenseEvaluation Apply(KAppContext? context)
	{
		var evaluation = Evaluate(context);

		context?.SetLicenseState(evaluation.IsLicensed, evaluation.RequiresLicense);

		return evaluation;
	}

	public static LicenseEvaluation Evaluate(KAppContext? context)
	{
		var documentCount = context?.Metadata?.Documents?.Count ?? 0;

		return LicenseEvaluator.Evaluate(documentCount, LicenseFileStore.TryRead(), HardwareIdProvider.GetCurrent(), DateTime.UtcNow);
	}

	public static LicenseSnapshot GetSnapshot(KAppContext? context)
	{
		return LicenseSnapshot.FromEvaluation(Apply(context));
	}

	// Persists only a license whose signature is valid.
	public static LicenseSnapshot Install(KAppContext? context, string? licenseXml)
	{
		// The candidate XML is checked with a fixed count instead of the context's documents, and
		// only SignatureValid decides what happens next. An invalid license is neither saved nor
		// published.
		var check = LicenseEvaluator.Evaluate(31, licenseXml, HardwareIdProvider.GetCurrent(), DateTime.UtcNow);

		if (!check.SignatureValid)
		{
			return LicenseSnapshot.FromEvaluation(check);
		}

		LicenseFileStore.Save(licenseXml!);

		return GetSnapshot(context);
	}
}
