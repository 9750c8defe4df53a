/*
 * Device print font sizes: regular, double height, double width or both.
 */
namespace Prisanix.Devices
{
	using System;

	[Serializable]
	public enum FontStyle
	{
		Regular,
		DoubleHeight,
		DoubleWidth,
		DoubleAll
	}
}
