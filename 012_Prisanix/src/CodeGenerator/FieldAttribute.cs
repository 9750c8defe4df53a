/*
 * Marks a property, at most once and without inheritance, with an optional Name, set through
 * either the constructor or the property.
 */
using System;

namespace Prisanix.CodeGenerator
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	public sealed class FieldAttribute : Attribute
	{
		public FieldAttribute()
		{ }
		public FieldAttribute(string name)
			: this()
		{
			Name = name;
		}
		public string Name { get; set; }
	}
}
