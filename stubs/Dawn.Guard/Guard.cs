// Stand-in for the Dawn.Guard package (argument guards), which is not served here. The code only
// names the type in using directives and calls none of its members, so the type is all there is.
namespace Dawn
{
    public static class Guard
    {
    }
}
