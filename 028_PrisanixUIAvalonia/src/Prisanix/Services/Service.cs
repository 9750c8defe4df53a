/*
 * Registration attribute whose parameterless form registers Service itself; the Type form also
 * replaces the shared static factory field with a new Lazy.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection.Metadata;

namespace Prisanix.Services
{
	public class Service : RegisterAttribute
	{
		private static Lazy<ConcurrentDictionary<Type, IService>>? factory;
		public Service() : base(typeof(Service))
		{
		}

		public Service(Type serviceType) : base(serviceType)
		{
			factory = new Lazy<ConcurrentDictionary<Type, IService>>();
		}
	}
  }
