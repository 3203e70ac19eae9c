/*
 * Names of an extended search parameter and of an administration error kind.
 */
namespace Pelvevel.InfoRetrieval.Constants
{
    public enum ExtendedParams { SupressFacets }

    public enum AdminErrors { PluginOperationErrors }
}
