/*
 * Resource reference made from class, name and object path, passing null as the base's fourth
 * argument.
 */
using ZALMERA.Core;

namespace ZALMERA.UEScript;

public sealed class Hp1ExactResourceRef : UEResourceRef
{
    public Hp1ExactResourceRef(string resourceClass, string name, string objectPath)
        : base(resourceClass, name, objectPath, null)
    {
    }
}
