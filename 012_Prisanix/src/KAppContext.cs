/*
 * Base for an application context. Each instance gets a fresh Id and carries licence state, a
 * MethodContext kept per asynchronous flow, and the services that subclasses supply through the
 * abstract members. The document ownership checks all end in IsOurOrgStruct, which compares a
 * document's org-struct code with the one Repository reports as current.
 */
using System;
using System.Threading;
using Prisanix;
using Prisanix.Database;
using Prisanix.Log;
using Prisanix.Localization;
using Prisanix.Users;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Cache;
using Prisanix.Metadata;
using Prisanix.Modules;
using Prisanix.Events;
using Prisanix.Services;
using Prisanix.Resources;

namespace Prisanix
{
	public abstract class KAppContext : IDisposable
	{
		public Guid Id { get; private set; }
		public string Name { get; protected set; }
		public string ConnectionInfo { get; protected set; }
		public LocalizationManager Localization { get; protected set; }

		public CacheManager Cache { get; private set; } = new CacheManager();

		public virtual bool IsLicensed { get; protected set; } = true;

		public virtual bool RequiresLicense { get; protected set; } = false;

		/// <summary>
		/// Licence expiry date, when the licence has one.
		/// </summary>
		public DateTime? LicenseExpirationDate { get; protected set; }

		/// <summary>
		/// A licence is required but none is in force.
		/// </summary>
		public bool IsDemo => RequiresLicense && !IsLicensed;

		/// <summary>
		/// Overwrites all three values together, so leaving out expirationDate clears any earlier
		/// expiry. With the defaults (IsLicensed true, RequiresLicense false) IsDemo is false;
		/// SetLicenseState(false, true) makes it true.
		/// </summary>
		public void SetLicenseState(bool isLicensed, bool requiresLicense, DateTime? expirationDate = null)
		{
			IsLicensed = isLicensed;
			RequiresLicense = requiresLicense;
			LicenseExpirationDate = expirationDate;
		}

		public MethodContext ExecutionContext => _executionContext.Value;

		/// <summary>
		/// AsyncLocal keeps one value per asynchronous flow: a value set inside an async method
		/// flows on to the work it awaits or starts, but its caller does not see it once the method
		/// returns, and concurrent flows each see their own value.
		/// </summary>
		private readonly AsyncLocal<MethodContext> _executionContext = new AsyncLocal<MethodContext>();

		protected KAppContext()
		{
			Id = Guid.NewGuid();
			Name = String.Empty;
		}

		/// <summary>
		/// Looks up the header by code, and a missing header counts as not ours.
		/// </summary>
		public bool IsOurDocument( Guid docCode ) {
			var header = Repository.GetDocumentHeader( docCode );
			return header != null && IsOurDocument( header );
		}

		public bool IsOurDocument( DocumentHeaderObject header ) {
			if( header == null )
				return false;

			return IsOurOrgStruct( header.OrgStruct );
		}

		public bool IsOurDocument( DocumentObject doc ) {
			if( doc == null )
				return false;

			return IsOurOrgStruct( doc.OrgStruct );
		}

		/// <summary>
		/// Проверяет подразделения документа. Если у документа не было указано подразделение, считаем, что документ правильный.
		/// </summary>
		public bool IsOurOrgStruct( Guid? documentOrgStruct ) {
			// When Repository reports no current org struct, every document passes. Otherwise a
			// document with no org struct or with Guid.Empty passes, and one with code X passes
			// only if the current org struct's Code is also X.
			var ownerStruct = Repository.GetCurrentOrgStruct();
			if( ownerStruct == null )
				return true;

			return documentOrgStruct == null || documentOrgStruct == Guid.Empty || documentOrgStruct == ownerStruct.Code;
		}

		public abstract bool CheckVersion(string[] versions);

		public void SetExecutionContext(MethodContext context)
		{
			_executionContext.Value = context;
		}

		public abstract IAppMetadata Metadata { get; }
		public abstract ServiceManager Services { get; }
		public abstract DatabaseAccessor Data { get; }
		public abstract DatabaseAccessor DataSecond { get; }
		public abstract Numerator Numerator { get; }
		public abstract Lock Lock { get; }
		public abstract Repository Repository { get; }
		public abstract ModulesManager Modules { get; }
		public abstract EventManager Events { get; }
		public abstract Log.Log Log { get; }
		public abstract UsersManager Users { get; }
		public abstract ResourceManager Resources { get; }
		public abstract Configurator Configurator { get; }

		// дата и время на текущем узле
		public abstract DateTime NowDateTime { get; }

		// true - данный контекст является серверным
		public abstract bool IsServerContext { get; }

		public virtual void Dispose() { }

	}
}
