// Stands in for Android namespaces (and Org.*, Refractored.Fab) that the app imports but takes no type from:
// each holds one internal marker so that the namespace exists.
namespace Android.AccessibilityServices { internal static class _NamespaceAnchor { } }
namespace Android.Animation { internal static class _NamespaceAnchor { } }
namespace Android.Appwidget { internal static class _NamespaceAnchor { } }
namespace Android.Hardware.Camera2 { internal static class _NamespaceAnchor { } }
namespace Android.Hardware.Lights { internal static class _NamespaceAnchor { } }
namespace Android.Media { internal static class _NamespaceAnchor { } }
namespace Android.Media.Effect { internal static class _NamespaceAnchor { } }
namespace Android.Telecom { internal static class _NamespaceAnchor { } }
namespace Android.Transitions { internal static class _NamespaceAnchor { } }
namespace Android.Webkit { internal static class _NamespaceAnchor { } }
namespace Org.Apache.Http.Client { internal static class _NamespaceAnchor { } }
namespace Org.Json { internal static class _NamespaceAnchor { } }
namespace Refractored.Fab { internal static class _NamespaceAnchor { } }
