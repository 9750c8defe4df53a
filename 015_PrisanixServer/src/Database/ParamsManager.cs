/*
 * Stores per-user parameter trees in the aux_params table under a parameter name, user code and
 * target. Reads are cached only for the current user. GetParam checks the shared cache, then
 * queries the database and parses the stored text. When nothing is found it caches a shared empty
 * sentinel, so misses are remembered too. SetParam updates the cache first, then either upserts a
 * non-null object or, for null, clears Normal-priority cache entries and deletes rows.
 */
using System;

namespace Prisanix.Server.Database
{
	using Prisanix.Cache;
	using Prisanix.Database;
	using Prisanix.Core;
	
	internal class ParamsManager
	{
		/// <summary>
		/// Cache key whose equality and hash use only UserCode, ParamName and Target, so the
		/// priority passed to the base plays no part in matching.
		/// </summary>
		class ParamsCacheKey : CacheKey
		{
			public Guid UserCode { get; set; }
			public string ParamName { get; set; }
			public string Target { get; set; }
			
			public ParamsCacheKey(Guid userCode, string paramName, string target, Priority priority) : 
				base(priority)
			{
				UserCode = userCode;
				ParamName = paramName;
				Target = target;
			}
			
			public override bool Equals(object obj) 
			{
				ParamsCacheKey objKey = obj as ParamsCacheKey;
				if (null != objKey)
					return objKey.UserCode.Equals(UserCode) &&
						   objKey.ParamName.Equals(ParamName) &&
						   objKey.Target.Equals(Target);
				
				return false;
			}
			
			public override int GetHashCode()
			{
				return UserCode.GetHashCode() + ParamName.GetHashCode() + Target.GetHashCode();
			}
		}
		
		
		KAppContext _context;
		
		public ParamsManager(KAppContext context)
		{
			_context = context;
		}
		
		/// <summary>
		/// Two nulls are equal and one null is not. Otherwise the parameter counts and child counts
		/// must match, each parameter must equal the value under the same key, and children are
		/// compared pairwise by position, recursively.
		/// </summary>
		bool ObjectsAreEqual(ParametrizedObject obj1, ParametrizedObject obj2)
		{
			if (obj1 == null && obj2 != null)
				return false;
			
			if (obj1 != null && obj2 == null)
				return false;
			
			if (obj1 == null && obj2 == null)
				return true;
			
			if (obj1.Parameters.Count != obj2.Parameters.Count || obj1.ChildObjects.Count != obj2.ChildObjects.Count)
				return false;
			
			foreach (string key in obj1.Parameters.Keys)
			{
				object val;
				if (obj2.Parameters.TryGetValue(key, out val))
				{
					if (!obj1.Parameters[key].Equals(val))
						return false;
				}
				else
					return false;
			}
			
			for (int i = 0; i < obj1.ChildObjects.Count; i++)
			{
				if (!ObjectsAreEqual(obj1.ChildObjects[i], obj2.ChildObjects[i]))
					return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Cached in place of null so that a missing or empty row is remembered, and recognised by
		/// reference rather than by content.
		/// </summary>
		static ParametrizedObject EmptyObject = new ParametrizedObject();
		
		public static ParametrizedObject GetParam(KAppContext appContext, string paramName, Guid userCode, string target)
		{
			// With the noparams command-line argument every lookup returns null and touches
			// neither the cache nor the database.
			if (Utils.HaveCommandLineArgument("noparams"))
				return null;
			
			if (userCode == appContext.Users?.CurrentUser?.Code)
			{
				ParamsCacheKey key = new ParamsCacheKey(userCode, paramName, target, Priority.Normal);
				
				if (appContext.Cache.Get(key) is ParametrizedObject obj)
				{
					if (obj != EmptyObject)
						return obj;
					else
						return null;
				}
			}
			
			ParametrizedObject result;
			result = null;
			
			KDataRow row = appContext.DataSecond.Create().ExecuteToOne(
				"SELECT Data FROM aux_params WHERE ParamName = @ParamName AND UserCode = @UserCode AND Target = @Target",
				paramName, 
				userCode, 
				target);
			
			if (row != null)
			{
				string data = DataConverter.ToString(row["Data"]);
				result = !string.IsNullOrEmpty(data) ? ParametrizedObject.ParseTree(data) : null;
			}
			
			if (userCode == appContext.Users?.CurrentUser?.Code)
			{
				ParamsCacheKey key = new ParamsCacheKey(userCode, paramName, target, Priority.Normal);
				appContext.Cache.Add(key, result ?? EmptyObject, TimeSpan.Zero);
			}
			
			return result;
		}
		
		public ParametrizedObject GetParam(string paramName, Guid userCode, string target)
		{
			return GetParam(_context, paramName, userCode, target);
		}
		
		public void SetParam(string paramName, Guid userCode, string target, ParametrizedObject obj)
		{
			if (userCode == _context.Users.CurrentUser?.Code && target != null && paramName != null)
			{
				ParamsCacheKey key = new ParamsCacheKey(userCode, paramName, target, Priority.Normal);
				if (_context.Cache.Get(key) is ParametrizedObject oldObj)
				{
					// An equal but distinct object returns early, skipping the database write,
					// while the same reference is always written through. The cache entry is
					// replaced only when one already exists.
					if (!ReferenceEquals(oldObj, obj) && ObjectsAreEqual(oldObj, obj))
						return;
					
					_context.Cache.Remove(key);
					_context.Cache.Add(key, obj ?? EmptyObject, TimeSpan.Zero);
				}
			}
			
			DatabaseAccessor data = _context.DataSecond.Create();
			
			if (obj != null)
			{
				data.BeginTransaction();
				string str = ParametrizedObject.WriteTree(obj);
				// When the UPDATE affects 0 rows, no row exists yet, so the INSERT creates it
				// inside the same transaction.
				if (data.Execute(
					"UPDATE aux_params SET Data = @Data WHERE ParamName = @ParamName AND UserCode = @UserCode AND Target = @Target",
					str, 
					paramName, 
					userCode, 
					target) == 0)
				{
					data.Execute("INSERT INTO aux_params (ParamName, UserCode, Target, Data) VALUES (@ParamName, @UserCode, @Target, @Data)", paramName, userCode, target, str);
				}
				data.CommitTransaction();
			}
			else
			{
				_context.Cache.ClearAll(Priority.Normal);
				
				// With paramName and target both null, every row of the user is deleted. With only
				// paramName null, every row of the user for that target is deleted.
				if (paramName == null)
				{
					if (target == null)
						data.Execute("DELETE FROM aux_params WHERE UserCode = @UserCode", userCode);
					else
						data.Execute("DELETE FROM aux_params WHERE UserCode = @UserCode AND Target = @Target", userCode, target);
				}
				else
					data.Execute("DELETE FROM aux_params WHERE ParamName = @ParamName AND UserCode = @UserCode AND Target = @Target", paramName, userCode, target);
			}
		}
	}
}
