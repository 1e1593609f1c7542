// Stand-in for the game: the namespaces the mod names.
namespace KSA { }
namespace Brutal.Numerics { }
namespace Brutal.ImGuiApi { }
namespace Brutal.Localization { }
