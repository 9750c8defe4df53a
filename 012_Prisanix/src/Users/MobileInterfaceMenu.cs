/*
 * Builds one mobile menu from many interfaces. Top-level mobile items that have children are
 * merged into groups by displayed name, and childless items go into a shared unnamed group. The
 * groups, and each group's direct items, are then ordered by Priority. The result holds DeepClone
 * results, not the interfaces' own items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Users
{
	public static class MobileInterfaceMenu
	{
		public static List<InterfaceMenuItem> GetMergedGroups( IEnumerable<Interface> interfaces ) {
			var result = new List<InterfaceMenuItem>();
			if( interfaces == null )
				return result;

			foreach( var iface in interfaces ) {
				foreach( var item in iface.Mobile.Items ) {
					if( item.Items.Any() )
						MergeGroup( result, item );
					else
						AppendLooseItem( result, item );
				}
			}

			// OrderByDescending is stable, so priorities 0, 5, 0 give 5 first, then the two zeros
			// in their original order. When all priorities are 0, the order stays as built.
			if( result.Any( g => g.Priority != 0 ) )
				result = result.OrderByDescending( g => g.Priority ).ToList();

			foreach( var group in result )
				SortByPriority( group );

			return result;
		}

		public static bool HasAny( IEnumerable<Interface> interfaces ) {
			return interfaces != null && interfaces.Any( i => i.Mobile.Items.Any() );
		}

		private static void MergeGroup( List<InterfaceMenuItem> groups, InterfaceMenuItem group ) {
			// Because of the non-empty check, a group without a name never receives later items,
			// and each such group is added as its own copy.
			var existing = groups.FirstOrDefault( g => DisplayText( g.Name ) == DisplayText( group.Name ) && !string.IsNullOrEmpty( g.Name ) );
			if( existing == null ) {
				groups.Add( (InterfaceMenuItem)group.DeepClone() );
				return;
			}

			foreach( var item in group.Items )
				existing.ChildObjects.Add( item.DeepClone() );
		}

		private static void AppendLooseItem( List<InterfaceMenuItem> groups, InterfaceMenuItem item ) {
			// The first group with an empty name is reused, which may be a copied unnamed group
			// rather than one made here.
			var target = groups.FirstOrDefault( g => string.IsNullOrEmpty( g.Name ) );
			if( target == null ) {
				target = new InterfaceMenuItem( new Dictionary<string, object>() ) { Name = string.Empty };
				groups.Add( target );
			}

			target.ChildObjects.Add( item.DeepClone() );
		}

		/// <summary>
		/// Sorts only the group's direct items, not deeper levels.
		/// </summary>
		private static void SortByPriority( InterfaceMenuItem group ) {
			if( group.Items.Any( m => m.Priority != 0 ) )
				group.ChildObjects = group.Items.OrderByDescending( m => m.Priority ).Cast<Core.ParametrizedObject>().ToList();
		}

		/// <summary>
		/// Names are compared by displayed text, so two keys that localize to the same string are
		/// merged.
		/// </summary>
		private static string DisplayText( string name ) {
			if( string.IsNullOrEmpty( name ) )
				return string.Empty;

			if( KApp.Context?.Localization != null )
				return KApp.Context.Localization.GetLocalString( name, false );

			if( !name.StartsWith( "#" ) )
				return name;

			return Localization.LocalizationManager.GetDefaultLocalString( name );
		}
	}
}
