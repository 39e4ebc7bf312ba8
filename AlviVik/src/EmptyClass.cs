namespace AlviVik
{
    //this class doesn't do anything except allow this class library to release.  do not delete
    public class EmptyClass
    { }
}
