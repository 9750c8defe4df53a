/*
 * Supplies license information to UI screens. On a non-server context it asks the context object,
 * through reflection, for its snapshot or to install a license. Otherwise it evaluates the stored
 * license file locally against the document count, the current hardware id and the UTC time.
 * FormatStatus turns a snapshot into a localized status line.
 */
using System;
using Prisanix.Licensing;

namespace Prisanix.UI.Abstractions
{
	public static class LicenseUiHelper
	{
		public static string CurrentHardwareId()
		{
			LicenseSnapshot snapshot = CurrentSnapshot();
			// The snapshot's hardware id wins, and the local provider is asked only when that id
			// is null or empty.
			if (!string.IsNullOrEmpty(snapshot?.HardwareId))
				return snapshot.HardwareId;

			return HardwareIdProvider.GetCurrent();
		}

		public static LicenseSnapshot CurrentSnapshot()
		{
			if (KApp.Context is { IsServerContext: false })
			{
				// Reflection accepts any context type that exposes a LicenseSnapshot property. A
				// missing property, a value of another type, a server context or a null context
				// all fall through to local evaluation.
				object value = KApp.Context.GetType().GetProperty("LicenseSnapshot")?.GetValue(KApp.Context);
				if (value is LicenseSnapshot snapshot)
					return snapshot;
			}

			// A null context, metadata or document list counts as zero documents.
			int documents = KApp.Context?.Metadata?.Documents?.Count ?? 0;
			LicenseEvaluation evaluation = LicenseEvaluator.Evaluate(
				documents,
				LicenseFileStore.TryRead(),
				HardwareIdProvider.GetCurrent(),
				DateTime.UtcNow);

			return LicenseSnapshot.FromEvaluation(evaluation);
		}

		public static LicenseSnapshot InstallXml(string licenseXml)
		{
			if (KApp.Context is { IsServerContext: false })
			{
				// Only an InstallLicense overload taking byte[] matches. The XML is passed as
				// UTF-8, with null sent as empty, and a result that is not a snapshot falls
				// through to the local install.
				var method = KApp.Context.GetType().GetMethod("InstallLicense", new[] { typeof(byte[]) });
				if (method != null)
				{
					byte[] data = System.Text.Encoding.UTF8.GetBytes(licenseXml ?? string.Empty);
					if (method.Invoke(KApp.Context, new object[] { data }) is LicenseSnapshot snapshotFromCore)
						return snapshotFromCore;
				}
			}

			LicenseEvaluation evaluation = LicenseActivation.SaveIfSignatureValid(licenseXml);
			// An invalid signature is reported straight away, without re-evaluating and without
			// touching the context's license state.
			if (!evaluation.SignatureValid)
				return LicenseSnapshot.FromEvaluation(evaluation);

			int documents = KApp.Context?.Metadata?.Documents?.Count ?? 0;
			evaluation = LicenseEvaluator.Evaluate(
				documents,
				LicenseFileStore.TryRead(),
				HardwareIdProvider.GetCurrent(),
				DateTime.UtcNow);
			// Pushes the new licensed and requires-license flags into the context so the running
			// context matches the saved file.
			KApp.Context?.SetLicenseState(evaluation.IsLicensed, evaluation.RequiresLicense);

			return LicenseSnapshot.FromEvaluation(evaluation);
		}

		public static string FormatStatus(LicenseSnapshot snapshot, Func<string, string> localize)
		{
			if (snapshot == null)
				return localize("#License/Missing");
			if (!snapshot.RequiresLicense)
				return localize("#License/NotRequired");

			// Statuses are matched exactly. InvalidSignature and InvalidXml share one message, any
			// unknown status reads as missing, and for Subscription the expiry fills placeholder
			// {0}.
			switch (snapshot.Status)
			{
				case "Hardware":
					return localize("#License/ValidHardware");
				case "Subscription":
					return string.Format(localize("#License/ValidSubscription"), snapshot.ExpiresAt ?? string.Empty);
				case "InvalidSignature":
				case "InvalidXml":
					return localize("#License/InvalidSignature");
				case "HardwareMismatch":
					return localize("#License/HardwareMismatch");
				case "Expired":
					return localize("#License/Expired");
				default:
					return localize("#License/Missing");
			}
		}
	}
}
