/*
 * Holds data shapes for Solr configuration: components grouped by kind, requests that add, update
 * or delete a component or a property, and the response to such an operation. A
 * ComponentRequestWrapper pairs the operation with the component kind and its details, and a
 * PropertyRequestWrapper does the same for a common or user property. ErrorObj carries a code and
 * a message alongside the response's own list of strings.
 */
using System.Collections.Generic;

namespace CVInfoRetrievalService.DataContract
{
    /// <summary>
    /// A Solr configuration component: its name, parameter lists and other properties.
    /// </summary>
    public class BaseComponentObject
    {
        public string name;
        /// <summary>
        /// Parameter lists in the sense of Solr's defaults, invariants and appends sections;
        /// additionalParams holds the component's other properties.
        /// </summary>
        public Dictionary<string, object> defaultParams;
        public Dictionary<string, object> invariantsParams;
        public Dictionary<string, object> appendsParams;
        public Dictionary<string, object> additionalParams;
    }

    /// <summary>
    /// Components of a core's configuration by kind, each map keyed by component name; the
    /// PluginHost config verb prints the keys of requestHandlers.
    /// </summary>
    public class ConfigInfo
    {
        public Dictionary<string, BaseComponentObject> initParams;
        public Dictionary<string, BaseComponentObject> requestHandlers;
        public Dictionary<string, BaseComponentObject> updateProcessor;
        public Dictionary<string, BaseComponentObject> searchComponents;
        public Dictionary<string, BaseComponentObject> transformer;
        public Dictionary<string, BaseComponentObject> queryParser;
    }

    public enum ApiOperationType { Add, Update, Delete }

    public enum ConfigComponentName { processor, requestHandler, initParams, searchComponent, transformer, queryParser }

    /// <summary>
    /// A common property of solrconfig.xml (set-property) or a user property (set-user-property).
    /// </summary>
    public enum ConfigPropertyType { common, user }

    public class ComponentRequestWrapper
    {
        /// <summary>
        /// Which change the request makes, and to which kind of component the details in
        /// componentInfo apply.
        /// </summary>
        public ApiOperationType operationType;
        public ConfigComponentName configComponent;
        public BaseComponentObject componentInfo;
    }

    public class PropertyRequestWrapper
    {
        public ApiOperationType operationType;
        public ConfigPropertyType configPropertyType;
        public ConfigPropertyInfo componentInfo;
    }

    public class ConfigPropertyInfo
    {
        public string name;
        /// <summary>
        /// The value is untyped, so it can hold a string, number or boolean.
        /// </summary>
        public object value;
    }

    public class SchemaOperationResponse
    {
        public List<string> custom;
        public ErrorObj error;
    }

    public class ErrorObj
    {
        public int errorCode;
        public string errorMsg;
    }
}
