// Stand-in for the stamp part of the UAManagement library (UAManagement.Stamp).
namespace UAManagement.Stamp
{
    /// <summary>Marks the namespace, which the code imports but takes no type from.</summary>
    internal static class NamespaceMarker
    {
    }
}
