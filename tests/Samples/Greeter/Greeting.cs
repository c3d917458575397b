/*
 * Builds the greeting Hello prints; a null name yields "Hello, !".
 */
namespace Greeter;

public static class Greeting
{
    public static string For(string? name) => $"Hello, {name}!";
}
