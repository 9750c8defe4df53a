/*
 * Device document kinds: sales, refunds, cash movements, shift reports and corrections.
 */
namespace Prisanix.Devices
{
	using System;

	[Serializable]
	public enum DocumentType
	{
		Sale,
		Refund,
		PayingIn,
		PayingOut,
		XReport,
		ZReport,
		OpenShift,
		Other,
		OfdReport,
		CorrectionSale,
		CorrectionRefund
	}
}
