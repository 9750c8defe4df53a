/*
 * Declares an internal contract that reports a given pos's current shift through out parameters.
 */
using System;

namespace CommonServices.Services
{
	internal interface ICashiersWorkplaceAdmin
	{
		void GetCurrentShift(int pos, out int shiftNum, out DateTime shiftDate, out bool shiftClosed, out decimal startCashAmount, out decimal cashAmount);
	}
}
