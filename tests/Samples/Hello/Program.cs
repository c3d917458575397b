// A console program that answers through its dependency, Greeter.dll.
public static class Program
{
    public static void Main(string[] args)
    {
        Console.Write("Name? ");
        Console.WriteLine(Greeter.Greeting.For(Console.ReadLine()));
    }
}
