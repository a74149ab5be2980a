// Stand-in for the licence check: no licence can be validated here, so it is always the demo version.
namespace Mars.quariVia.Core.Protection;

public static class ProtectionStatus {
	public static bool DemoMode => true;
}
