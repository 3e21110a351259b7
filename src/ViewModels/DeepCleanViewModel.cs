/*
 * Declares option enums for duplicate choice, link workset and reference type.
 */
namespace RvDeepClean.ViewModels
{
    public enum DuplicateElemToKeep { Oldest, Newest }
    public enum RvtLinkWorkset { NoChange, Common, Separate }
    public enum RvtRefType { NoChange, Relative, Absolute }
}
