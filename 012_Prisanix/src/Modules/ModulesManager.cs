/*
 * Finds modules available for install and downloads their packages from two sources: repositories
 * listed in resources, reached through the GitHub API, and a catalog service at ApiUrl.
 * TryGetModules merges both lists, and a repository entry wins over a catalog entry with the same
 * Id. TryGetModule tries the repositories first and falls back to the catalog. Both sources read
 * the test-build flag from KApp.Context's application description, and every request uses its own
 * HttpClient, disposed when the call ends. Derived classes supply the installed list and
 * install/uninstall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Prisanix.Core;

using Newtonsoft.Json;

namespace Prisanix.Modules
{
    /// <summary>
    /// Менеджер модулей.
    /// </summary>
    public abstract class ModulesManager
    {
        /// <summary>
        /// Установленные модули.
        /// </summary>
        public abstract Module[] InstalledModules { get; }

        /// <summary>
        /// Установить модуль.
        /// </summary>
        /// <param name="module">Устанавливаемый модуль.</param>
        /// <param name="data">Данные модуля.</param>
        public abstract void InstallModule(Module module, byte[] data);

        /// <summary>
        /// Удалить модуль.
        /// </summary>
        /// <param name="id">Уникальный иентификатор модуля.</param>
        public abstract void UnInstallModule(Guid id);

        /// <summary>
        /// Получить данные модуля.
        /// </summary>
        /// <param name="moduleId">Уникальный иентификатор модуля.</param>
        /// <returns>Данные модуля.</returns>
        public async Task<byte[]> TryGetModule(Guid moduleId)
        {
            byte[] data = null;
            try
            {
                // Any failure here is discarded, including the "not found" and server errors
                // thrown for a repository package, and data stays null. Exceptions from the
                // catalog fallback are not caught and reach the caller.
                data = await GetModuleInternal(moduleId).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            // A module that no repository holds (null) comes from the catalog too.
            return data ?? await GetModuleOld(moduleId).ConfigureAwait(false);
        }

		// A setting of the machine (PRISANIX_MODULES_URL) may point the module catalog elsewhere.
		private static readonly string ApiUrl = Environment.GetEnvironmentVariable("PRISANIX_MODULES_URL") ?? "http://api.module-catalog.example";

		/// <summary>
		/// Base address for repository requests; each GitHubRepo.Path is requested against it.
		/// </summary>
		private static readonly string GitHubApiUrl = "https://api.github.com";

        /// <summary>
        /// Получить список доступных для установки модулей.
        /// </summary>
        /// <returns>Список доступных для установки модулей.</returns>
        public async Task<IEnumerable<ModuleInfo>> TryGetModules()
        {
            var result = new List<ModuleInfo>();
            try
            {
                // If the repository part throws at any point, result stays empty and only catalog
                // entries are returned.
                using (HttpClient client = CreateHttpClient(GitHubApiUrl))
                {
                    var tmp = await GetModulesInternal(client).ConfigureAwait(false);
                    result.AddRange(tmp.Select(m => m.Item2));
                }
            }
            catch (Exception)
            { }

            // Catalog entries are kept only when their Id is not already listed. For example,
            // repositories giving A and a catalog giving A and B yield A from the repository plus
            // B. GetModulesOld catches its own errors, so this call still returns a list, possibly
            // empty.
            var oldModules = (await GetModulesOld().ConfigureAwait(false)).Where(om => result.All(m => om.Id != m.Id)).ToList();
            result.AddRange(oldModules);
            return result;
        }

        /// <summary>
        /// Fetches all repository manifests again, finds the module and downloads its package next
        /// to the manifest. It returns null when no repository lists the Id.
        /// </summary>
        private async Task<byte[]> GetModuleInternal(Guid moduleId)
        {
            using (HttpClient client = CreateHttpClient(GitHubApiUrl))
            {
                var modules = await GetModulesInternal(client).ConfigureAwait(false);
                var moudleFile  = modules.FirstOrDefault(m => m.Item2.Id == moduleId);
                // FirstOrDefault on a value tuple gives a tuple with a null Item2 when nothing
                // matches, so this check covers the not-found case.
                if(moudleFile.Item2?.Id == moduleId)
                {
                    // The package address comes from the manifest address, so
                    // ".../x.manifest.json" becomes ".../x.zip". Replace changes every occurrence
                    // of "manifest.json" in the URL.
                    var response = await client.GetAsync(moudleFile.Item1.DownloadUrl.Replace("manifest.json", "zip")).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // 404 and 500 get their own messages and every other failure status gets a
                        // general one. TryGetModule swallows all three.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            throw new PrisanixException("Модуль не найден.");
                        else if(response.StatusCode == HttpStatusCode.InternalServerError)
                            throw new PrisanixException("В процессе получения модуля на сервере произошла ошибка. Попробуйте загрузить модуль позже или обратитесь в службу поддержки.");
                        else
                            throw new PrisanixException("В процессе получения модуля произошла ошибка. Попробуйте загрузить модуль позже или обратитесь в службу поддержки.");
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the repository list from resources matching "*.modules" and keeps only
        /// repositories whose IsTest equals the current TestBuild. For each one it lists the files,
        /// downloads every file whose name ends in ".manifest.json" (any case) and parses it. The
        /// result pairs each listing entry with its parsed manifest.
        /// </summary>
        private async Task<IEnumerable<(InternamModuleInfo, ModuleInfo)>> GetModulesInternal(HttpClient client)
        {
            var repoNames = ParametrizedObject.LoadFromResources<GitHubRepo>(KApp.Context, "*.modules");
            var result = new List<(InternamModuleInfo, ModuleInfo)>();

            // KApp.Context is dereferenced without null checks here; a resulting exception ends
            // the whole scan, and the callers catch it.
            foreach (var repoName in repoNames.Where(r => r.IsTest == KApp.Context.Metadata.AppDescription.TestBuild))
            {
                var response = await client.GetAsync(repoName.Path).ConfigureAwait(false);
                // A repository whose listing request fails is skipped without error.
                if (response.IsSuccessStatusCode)
                {
                    var resultString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // This parse is outside the try, so a malformed listing aborts the scan and
                    // loses the entries gathered from earlier repositories.
                    var files = JsonConvert.DeserializeObject<InternamModuleInfo[]>(resultString);
                    foreach(var file in files.Where((m) => m.Name.ToLower().EndsWith(".manifest.json")))
                    {
                        response = await client.GetAsync(file.DownloadUrl).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            resultString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            try
                            {
                                var moduleInfo = JsonConvert.DeserializeObject<ModuleInfo>(resultString);
                                // The first manifest seen for an Id is kept, in resource and
                                // listing order; later duplicates are dropped.
                                if(result.All(m => m.Item2.Id != moduleInfo.Id))
                                {
                                    result.Add((file, moduleInfo));
                                }
                            }
                            catch
                            { }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Asks the catalog for the modules that suit this application's name, version and build
        /// kind. It returns an empty array when the name or version is missing, on a failure
        /// status, or on any exception.
        /// </summary>
        private async Task<ModuleInfo[]> GetModulesOld()
        {
            var name = KApp.Context?.Metadata?.AppDescription?.Name;
            if (name == null) return new ModuleInfo[0];
            var ver = KApp.Context?.Metadata?.AppDescription?.Version;
            if (ver == null) return new ModuleInfo[0];
            try
            {
                using (HttpClient client = CreateHttpClient(ApiUrl))
                {
                    // For name "App", version "1.0" and a test build, this requests
                    // "modules?name=App&ver=1.0&test=true" relative to ApiUrl.
                    string modulesUrl = $"modules?name={name}&ver={ver}&test={(KApp.Context.Metadata.AppDescription.TestBuild ? "true" : "false")}";
                    HttpResponseMessage response = await client.GetAsync(modulesUrl).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<ModuleInfo[]>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                }
            }
            catch (Exception)
            { }
            return new ModuleInfo[0];
        }

        /// <summary>
        /// Downloads a package from the catalog. There is no try here, so its exceptions leave
        /// TryGetModule.
        /// </summary>
        private async Task<byte[]> GetModuleOld(Guid moduleId)
        {
            using (HttpClient client = CreateHttpClient(ApiUrl))
            {
                // For example, "module?id=<guid>&test=false" for a normal build.
                string modulesUrl = $"module?id={moduleId.ToString()}&test={(KApp.Context.Metadata.AppDescription.TestBuild ? "true" : "false")}";
                var response = await client.GetAsync(modulesUrl).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        throw new PrisanixException("Модуль не найден.");
                    else if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new PrisanixException("В процессе получения модуля на сервере произошла ошибка. Попробуйте загрузить модуль позже или обратитесь в службу поддержки.");
                    else
                        throw new PrisanixException("В процессе получения модуля произошла ошибка. Попробуйте загрузить модуль позже или обратитесь в службу поддержки.");
                }
                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is a JSON string holding Base64, so the surrounding quotes are trimmed
                // before decoding. A body that is not Base64 raises FormatException.
                return Convert.FromBase64String(result.Trim('\"'));
            }
        }

        /// <summary>
        /// Builds a client that asks for JSON at the given base address and sends a fixed
        /// User-Agent header, which the GitHub API requires. The caller owns and disposes it.
        /// </summary>
        private HttpClient CreateHttpClient(string baseAddress)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.BaseAddress = new Uri(baseAddress);
            client.DefaultRequestHeaders.Add("User-Agent", "Github-API-Test");
            return client;
        }

        /// <summary>
        /// Repository description loaded from resources: Path is the listing address requested
        /// against GitHubApiUrl, and IsTest marks repositories used only by test builds.
        /// </summary>
        [Serializable]
        public class GitHubRepo : ParametrizedObject
        {
            public GitHubRepo(string name) => Name = name;

            public GitHubRepo(IDictionary<string, object> parameters) : base(parameters)
            { }

            public string Name
            {
                get => GetParameter<string>(nameof(Name));
                set => SetParameter(value, nameof(Name));
            }

            public string Path
            {
                get => GetParameter<string>(nameof(Path));
                set => SetParameter(value, nameof(Path));
            }

            public bool IsTest
            {
                get => GetParameter<bool>(nameof(IsTest));
                set => SetParameter(value, nameof(IsTest));
            }
        }

        /// <summary>
        /// Only the name and download_url fields of each listing entry are read; other fields in
        /// the JSON are ignored.
        /// </summary>
        private class InternamModuleInfo
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("download_url")]
            public string DownloadUrl { get; set; }
        }
    }
}
