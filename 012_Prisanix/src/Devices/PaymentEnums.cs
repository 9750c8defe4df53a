/*
 * Serializable payment enums. PaymentMethod and PaymentObject use explicit values starting at 1,
 * while PaymentType starts at 0 with Cash.
 */
namespace Prisanix.Devices
{
	using System;

	[Serializable]
	public enum PaymentMethod
	{
		FullPrepayment = 1,
		Prepayment = 2,
		Advance = 3,
		FullPayment = 4,
		PartialPayment = 5,
		Credit = 6,
		CreditPayment = 7
	}

	[Serializable]
	public enum PaymentObject
	{
		Commodity = 1,
		Excise = 2,
		Job = 3,
		Service = 4,
		GamblingBet = 5,
		GamblingPrize = 6,
		Lottery = 7,
		LotteryPrize = 8,
		IntellectualActivity = 9,
		Payment = 10,
		AgentCommission = 11,
		Composite = 12,
		Another = 13
	}

	[Serializable]
	public enum PaymentType
	{
		Cash = 0,
		Card = 1,
		Prepaid = 2,
		Credit = 3,
		Other = 4
	}
}
