using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using EVREREN.Integration.Common.Interfaces;

namespace EVREREN.Integration.Common.Models
{
    /// <summary>
    /// Leaves the record methods abstract and adds named custom functions and actions that are
    /// dispatched by string.
    /// </summary>
    public abstract class PluginBase : IPlugin
    {


        #region Plugin Inherited Methods

        #region Constructors

        /// <summary>
        /// Empty default constructor - will not log, can be overridden by inheriting plugin base classes.
        /// </summary>
        public PluginBase()
        {
            // No real init, here..
        }

        /// <summary>
        /// Constructor accepting a log file path and file name; no logging is initialized.
        /// </summary>
        /// <param name="logFileNameAndPath">Path and filename of log file</param>
        public PluginBase(string logFileNameAndPath)
        {
        }

        #endregion

        #endregion

        #region IPlugin Implementation

        /// <summary>
        /// The unique name of the plugin
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// The description of the plugin
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// A list of configuration entries used by the plugin.
        /// </summary>
        public abstract List<PluginConfigEntry> ConfigEntries { get; }

        /// <summary>
        /// Both dictionaries start null, and no constructor here fills them. A subclass must assign
        /// them before Describe, ExecuteFunction or ExecuteAction run.
        /// </summary>
        public Dictionary<string, Func<List<object>, object>> CustomFunctions;
        public Dictionary<string, Action<List<object>>> CustomActions;

        /// <summary>
        /// Retrieves a record based on a supplied filter.
        /// </summary>
        public abstract List<RecordBase> GetRecords(string recordFilter);

        /// <summary>
        /// Retrieves a list of records based on provided identifiers.
        /// </summary>
        public abstract List<RecordBase> GetRecords(List<string> recordIds);

        /// <summary>
        /// Retrieves a single record based on a given identifier.
        /// </summary>
        public abstract RecordBase GetRecord(string recordId);

        /// <summary>
        /// Store a list of records in the target system.
        /// </summary>
        public abstract List<string> StoreRecords(List<RecordBase> records);

        /// <summary>
        /// Store a single record in the target system.
        /// </summary>
        public abstract string StoreRecord(RecordBase record);

        /// <summary>
        /// Describes the plugin and exposed actions/functions.
        /// </summary>
        /// <returns>An XML document detailing the plugin.</returns>
        public XmlDocument Describe()
        {
            // Name, description and keys are inserted as raw text, so they must already be valid
            // XML content. Otherwise LoadXml throws XmlException.
            var str = new StringBuilder();

            //Name and Description
            str.AppendFormat("<Plugin name=\"{0}\">", this.Name);
            str.AppendFormat("<Description>{0}</Description>", this.Description);

            //Functions
            str.Append("<CustomFunctions>");
            foreach (var func in this.CustomFunctions.Keys)
            {
                // The description is embedded as markup, so overrides must return a well-formed
                // fragment.
                str.AppendFormat("<CustomFunction name=\"{0}\">{1}</CustomFunction>", func, GetFuncDescription(func));
            }
            str.Append("</CustomFunctions>");

            //Actions
            str.Append("<CustomActions>");
            foreach (var actn in this.CustomActions.Keys)
            {
                str.AppendFormat("<CustomAction name=\"{0}\">{1}</CustomAction>", actn, GetActionDescription(actn));
            }

            var xmlDoc = new XmlDocument();
            str.Append("</CustomActions>");

            //End
            str.Append("</Plugin>");

            //Load and return
            xmlDoc.LoadXml(str.ToString());
            // The result has the shape <Plugin
            // name="N"><Description/><CustomFunctions>…</CustomFunctions><CustomActions>…</CustomActions></Plugin>.
            return xmlDoc;
        }

        /// <summary>
        /// Executes a given function and returns the result object.
        /// </summary>
        public virtual object ExecuteFunction(string functionName, List<object> args)
        {
            // An unknown name returns null, just like a function that returns null, so callers
            // cannot tell the two apart. args is passed through unchanged.
            object resp = null;
            if (this.CustomFunctions.ContainsKey(functionName))
            {
                resp = this.CustomFunctions[functionName](args);
            }

            return resp;
        }

        /// <summary>
        /// Executes the action supplied.
        /// </summary>
        public virtual void ExecuteAction(string actionName, List<object> args)
        {
            // Unknown action names are ignored without any error.
            if (this.CustomActions.ContainsKey(actionName))
            {
                this.CustomActions[actionName](args);
            }
        }

        /// <summary>
        /// Gets a description of the function, including what parameters can be supplied and what the return value would be.
        /// </summary>
        public virtual string GetFuncDescription(string funcName)
        {
            // This is a placeholder template. Overrides should keep the Description, Parameters
            // and ReturnValue element shape that Describe embeds.
            var desc = new StringBuilder();
            desc.Append("<Description>The method description goes here</Description>");
            desc.Append("<Parameters>");
            desc.Append("<Parameter position=\"0\" type=\"Type goes here\" required=\"true or false\" default=\"Optional default value goes here\">The parameter description goes here.</Parameter>");
            desc.Append("</Parameters>");
            desc.Append("<ReturnValue type=\"Return type goes here\"/>");

            return desc.ToString();
        }

        /// <summary>
        /// Gets a description of the supplied action, including what parameters can be supplied.
        /// </summary>
        public virtual string GetActionDescription(string actionName)
        {
            // Same shape as the function template, but without ReturnValue because actions return
            // nothing.
            var desc = new StringBuilder();
            desc.Append("<Description>The method description goes here</Description>");
            desc.Append("<Parameters>");
            desc.Append("<Parameter position=\"0\" type=\"Type goes here\" required=\"true or false\" default=\"\">The parameter description goes here.</Parameter>");
            desc.Append("</Parameters>");

            return desc.ToString();
        }
        #endregion
    }
}
