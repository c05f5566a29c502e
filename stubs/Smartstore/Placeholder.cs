namespace Smartstore { internal static class Placeholder { } }
