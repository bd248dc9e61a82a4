namespace osu
{
    internal class Class1
    {
    }
}
