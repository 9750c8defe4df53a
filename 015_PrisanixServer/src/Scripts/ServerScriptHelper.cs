/*
 * Builds JavaScript engines for server scripts. The static constructor fills HelperScript once.
 * CreatEngine then starts from the base engine, runs the helper script, exposes a ScriptContext as
 * the global "app" and registers ScriptTreeGroup as a constructor.
 */
using Prisanix.Scripts;
using NiL.JS.Core;
using System;

namespace Prisanix.Server.Scripts
{
    public static class ServerScriptHelper
    {
        /// <summary>
        /// The field is public and can be changed. Engines created after a change run the new text.
        /// </summary>
        static public string HelperScript;

        static ServerScriptHelper()
        {
            // In User, setValue creates a missing settings bucket from the constructor of the
            // row's TYPE value, or as a plain object, stores the value under the row's KEY and
            // then saves all settings. setSettings replaces the local settings only when the
            // response has no error. In encodeHTML, & is replaced first so the entities added
            // later are not escaped twice.
            HelperScript = @"
            function User(id)
            {
                if(id == undefined)
                    id = -1;
                this.id = id;
                this.settings = {};

                this.setSettings = settings =>{
                    let resp = this.request(""/core/repository/setSettings"", 
                        {type: ""UserSettings"", userID: this.id, intSettings:settings.intSettings, guidSettings:settings.guidSettings,booleanSettings:settings.booleanSettings,dateTimeSettings: settings.dateTimeSettings, doubleSettings: settings.doubleSettings, int64Settings:settings.int64Settings, objectSettings:settings.objectSettings, stringSettings: settings.stringSettings});
                    if(!resp.error)
                        this.settings= settings;
                    return resp.error;
                };

                this.setValue = (row, settingName, value)=>{
                    if(this.settings[settingName] == undefined)
                        this.settings[settingName] = row[""TYPE""] == null ? {}: row[""TYPE""].constructor();
                    
                    this.settings[settingName][row[""KEY""]] = value;
                    this.setSettings(this.settings);
                };

                this.getValue = (row, settingName)=>{
                    if(this.settings[settingName] == undefined)
                        return undefined;
                    let v = this.settings[settingName][row[""KEY""]];
                    return v;
                };

                

            }
            String.prototype.encodeHTML = function () {
              return this.replace()
                 .replace(/&/g, ""&amp;"")
                 .replace(/</g, ""&lt;"")
                 .replace(/>/g, ""&gt;"")
                 .replace(/ /g, ""&nbsp;"")
                 .replace(/'/g, ""&#039;"");
            };";
        }

        static public Context CreatEngine(KServerContext appContext)
        {
            Context js = ScriptHelper.CreatEngine();
            // The helper script runs before "app" is defined, so its top-level code only sets up
            // definitions.
            js.Eval(HelperScript);
            ScriptContext scriptContext = new ScriptContext(appContext);
            // The ScriptContext is marshalled so scripts reach its members through "app".
            js.DefineVariable("app").Assign(JSValue.Marshal(scriptContext));
            js.DefineConstructor(typeof(ScriptTreeGroup));
            return js;
        }

    }
}
