// A console program that overwrites its prompt, reads a line and answers through its dependency, Greeter.dll.
public static class Program
{
    public static void Main(string[] args)
    {
        // The two backspaces overwrite ": ", so the screen reads "Name? ".
        Console.Write("Name: \b\b? ");
        Console.WriteLine(Greeter.Greeting.For(Console.ReadLine()));
    }
}
