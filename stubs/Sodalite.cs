// Stand-in for the Sodalite mod library, which cannot be had here: the mod imports four of its
// namespaces and calls nothing in them, so each holds one empty type for the imports to resolve.
namespace Sodalite.Api
{
    public static class Placeholder
    {
    }
}

namespace Sodalite.ModPanel
{
    public static class Placeholder
    {
    }
}

namespace Sodalite.ModPanel.Components
{
    public static class Placeholder
    {
    }
}

namespace Sodalite.Utilities
{
    public static class Placeholder
    {
    }
}
