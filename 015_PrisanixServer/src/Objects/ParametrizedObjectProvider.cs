/*
 * Reads and writes per-user serialized object trees in the Z_LayoutPatterns table and keeps a
 * cache entry for each one. Only the current user's entries are cached. A shared sentinel instance
 * marks "no stored tree", so a missing row is also cached and is not queried again. LoadObject
 * parses the stored body into a tree. SaveObject serializes the tree and upserts or deletes the
 * row, skipping the database write when the cached tree already has equal content. Every query
 * binds patternCode to tag_code and tagCode to layout_code.
 */
using System;
using System.Runtime.CompilerServices;
using Prisanix;
using Prisanix.Database;
using Prisanix.Cache;
using Prisanix.Core;

namespace Prisanix.Server.Objects
{
    /// <summary>
    /// Класс для загрузки и сохранения пользовательских параметризированных объектов.
    /// </summary>
    internal class ParametrizedObjectProvider
    {
        /// <summary>
        /// Supplies the cache and database for GetObject and SaveObject; the static LoadObject
        /// takes its context as an argument instead.
        /// </summary>
        private KAppContext _defaultAppContext;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="defaultAppContext">Контекст приложения используемый по умолчанию в данном объекте.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ParametrizedObjectProvider(KAppContext defaultAppContext)
        {
            _defaultAppContext = defaultAppContext;
        }

        /// <summary>
        /// Placeholder for a user with no stored tree. It lets the cache hold "nothing found",
        /// because null cannot be told apart from a cache miss. Readers detect it by comparing
        /// against this exact instance.
        /// </summary>
        private static ParametrizedObject NOT_EXIST_PATTERN = new ParametrizedObject();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool recoursiveEquals(ParametrizedObject pattern1, ParametrizedObject pattern2)
        {
            // The three null checks let two nulls match while one null never does, so the member
            // accesses below see only non-null trees.
            if (pattern1 == null && pattern2 != null)
                return false;
            if (pattern1 != null && pattern2 == null)
                return false;
            if (pattern1 == null && pattern2 == null)
                return true;
            // Comparing the counts first means the key loop below can only look up keys from
            // pattern1; with equal counts, every key present in both trees is enough to prove the
            // key sets are the same.
            if (pattern1.Parameters.Count != pattern2.Parameters.Count || pattern1.ChildObjects.Count != pattern2.ChildObjects.Count)
                return false;
            foreach (string key in pattern1.Parameters.Keys)
            {
                object value;
                if (!pattern2.Parameters.TryGetValue(key, out value))
                    return false;
                // Values are compared with the instance's own Equals, so boxed numbers of
                // different types, such as an int 1 and a long 1, do not match.
                if (!pattern1.Parameters[key].Equals(value))
                    return false;
            }

            // Children are matched by position. Two trees with the same children in swapped order
            // compare as unequal.
            for (int i = 0; i < pattern1.ChildObjects.Count; i++)
            {
                if (!recoursiveEquals(pattern1.ChildObjects[i], pattern2.ChildObjects[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Возвращает параметризированный объект из базы данных и помещает его в кэш.
        /// </summary>
        /// <param name="patternCode">Код пэттерна.</param>
        /// <param name="code">Код пользователя.</param>
        /// <param name="tagCode">Код тэга.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ParametrizedObject LoadObject(KAppContext context, string patternCode, Guid code, string tagCode)
        {
            // With this argument present, the method returns null before touching the cache or the
            // database.
            if (Utils.HaveCommandLineArgument("CLIENTAPP"))
                return null;

            // загружаем пользовательский паттерн из кэша
            if (code == context.Users?.CurrentUser?.Code)
            {
                CacheKey key = new ObjectCacheKey(code, patternCode, tagCode, Priority.Normal);
                if (context.Cache.Get(key) is ParametrizedObject parametrizedObject)
                {
                    // A cached sentinel means an earlier lookup found no tree, so the caller gets
                    // null without a new query.
                    return parametrizedObject != NOT_EXIST_PATTERN ? parametrizedObject : null;
                }
            }

            DatabaseAccessor database = context.DataSecond.Create();

            ParametrizedObject result = null;
            // ExecuteToOne yields one row or null. The body column holds the text that WriteTree
            // produced in SaveObject.
            KDataRow row = database.ExecuteToOne("SELECT Z_LayoutPatterns.body AS body FROM Z_LayoutPatterns WHERE Z_LayoutPatterns.tag_code=? AND Z_LayoutPatterns.user_id=? AND Z_LayoutPatterns.layout_code=?", new object[] { patternCode, code, tagCode });
            if (row != null)
            {
                string body = DataConverter.ToString(row["body"]);
                // An empty or null body is treated the same as a missing row.
                result = !string.IsNullOrEmpty(body) ? ParametrizedObject.ParseTree(body) : null;
            }
            if (code == context.Users?.CurrentUser?.Code)
            {
                CacheKey key = new ObjectCacheKey(code, patternCode, tagCode, Priority.Normal);
                // A null result is stored as the sentinel. A later call for the same user, name
                // and category then returns at the cache check above.
                context.Cache.Add(key, result ?? NOT_EXIST_PATTERN, TimeSpan.Zero);
            }

            return result;
        }

        /// <summary>
        /// Возвращает параметризированный объект из базы данных и помещает его в кэш.
        /// </summary>
        /// <param name="patternCode">Код пэттерна.</param>
        /// <param name="code">Код пользователя.</param>
        /// <param name="tagCode">Код тэга.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ParametrizedObject GetObject(string patternCode, Guid code, string tagCode)
        {
            return LoadObject(_defaultAppContext, patternCode, code, tagCode);
        }

        /// <summary>
        /// Сохраняет параметризированный объект в кэш и в БД.
        /// </summary>
        /// <param name="patternCode">Код пэттерна.</param>
        /// <param name="code">Код пользователя.</param>
        /// <param name="tagCode">Код тэга.</param>
        /// <param name="pattern">Паттерн.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveObject(string patternCode, Guid code, string tagCode, ParametrizedObject pattern)
        {
            // сохраняем пользовательский паттерн в кэше
            if (code == _defaultAppContext.Users.CurrentUser?.Code)
            {
                CacheKey key = new ObjectCacheKey(code, patternCode, tagCode, Priority.Normal);
                // The cache is refreshed only if an entry already exists. Otherwise the cache is
                // left alone and the next LoadObject fills it from the database.
                if (_defaultAppContext.Cache.Get(key) is ParametrizedObject parametrizedObject)
                {
                    // A cached tree that is a separate instance with equal content ends the save
                    // here, and the database is not written. The same instance or different
                    // content replaces the entry and goes on to the database.
                    if (!ReferenceEquals(parametrizedObject, pattern) && recoursiveEquals(parametrizedObject, pattern))
                        return;

                    _defaultAppContext.Cache.Remove(key);
                    // Saving null caches the sentinel, which matches the row deletion below.
                    _defaultAppContext.Cache.Add(key, pattern ?? NOT_EXIST_PATTERN, TimeSpan.Zero);
                }
            }

            // сохраняем пользовательский паттерн в БД
            DatabaseAccessor db = _defaultAppContext.DataSecond.Create();

            if (pattern != null)
            {
                // The transaction wraps the update and the possible insert so that they happen
                // together. The delete branch runs without one.
                db.BeginTransaction();

                string body = ParametrizedObject.WriteTree(pattern);

                int rowsAffected = db.Execute("UPDATE Z_LayoutPatterns SET body=? WHERE tag_code=? AND user_id=? AND layout_code=?", new object[] { body, patternCode, code, tagCode });
                // Zero updated rows means no row exists yet for this key triple, so one is
                // inserted instead.
                if (rowsAffected == 0)
                {
                    db.Execute("INSERT INTO Z_LayoutPatterns (tag_code, user_id, layout_code, body) VALUES (?, ?, ?, ?)", new object[] { patternCode, code, tagCode, body });
                }

                db.CommitTransaction();

            }
            else
            {
                db.Execute("DELETE FROM Z_LayoutPatterns WHERE tag_code=? AND user_id=? AND layout_code=?", new object[] { patternCode, code, tagCode });
            }
        }

        /// <summary>
        /// Ключ кэша для параметризированного объекта пользователя.
        /// </summary>
        private class ObjectCacheKey : CacheKey
        {
            private Guid _userCode;
            private string _name;
            private string _category;

            public Guid UserCode
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return _userCode; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { _userCode = value; }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public string GetName()
            {
                return _name;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetName(string name)
            {
                _name = name;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public string GetCategory()
            {
                return _category;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetCategory(string category)
            {
                _category = category;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ObjectCacheKey(Guid userCode, string name, string category, Priority priority)
                : base(priority)
            {
                UserCode = userCode;
                SetName(name);
                SetCategory(category);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool Equals(object obj)
            {
                // Keys match when the user, name and category are all equal. The priority passed
                // to the base constructor is not compared.
                ObjectCacheKey other = obj as ObjectCacheKey;
                if (other != null)
                    return other.UserCode.Equals(UserCode) && other.GetName().Equals(GetName()) && other.GetCategory().Equals(GetCategory());
                return false;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override int GetHashCode()
            {
                // The hash adds the three parts, so keys that Equals treats as equal also get
                // equal hashes.
                return UserCode.GetHashCode() + GetName().GetHashCode() + GetCategory().GetHashCode();
            }
        }
    }
}
