/*
 * Permission entry for one table part of a document, identified by objName and an Index stored
 * under the parameter Index. DocumentPermission lists these as its Tables children.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.Users
{
	[Serializable]
	public class DocTablePermission : PropertiesOwnerPermission
	{
		// номер табличной части
		public int Index {
			get => GetParameter<int>( "Index" );
			set => SetParameter( value, "Index" );
		}

		public DocTablePermission( IDictionary<string, object> parameters ) : base( parameters ) { }

		public DocTablePermission( string objName, int index ) : base( objName ) {
			Index = index;
		}

	}
}
