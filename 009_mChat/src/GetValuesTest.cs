using System;
#region GetValuesTest
/// <summary>
/// This sample shows how to get and display the set of values in
/// an enumeration type by calling the static method GetValues.
/// </summary>
public class GetValuesTest
{
    // A private enumeration.
    enum Colors { Red, Green, Blue, Yellow };
    // Another private enumeration with specific values.
    enum Styles { Plaid = 0, Striped = 23, Tartan = 65, Corduroy = 78 };

    /// <summary>
    /// First, the method gets an array of the values of the 
    /// enumeration Colors. Next, it displays the values. Finally, it gets
    /// and displays the values a second enumeration.
    /// </summary>
    public static void Main()
    {
        // Get and display the values in the Colors enumeration.
        System.Console.WriteLine("The  values  of  the  Colors  Enum  are:");
        // Casting each value to int prints its underlying number instead of its name, so Colors
        // shows 0 to 3.
        foreach (int c in Enum.GetValues(typeof(Colors)))
        {
            System.Console.WriteLine(c);
        }
        // The blank line separates the two listings.
        System.Console.WriteLine();

        // Get and display the values in the Styles enumeration.
        System.Console.WriteLine("The  values  of  the  Styles  Enum  are:");
        // GetValues orders values by their numeric magnitude, not by declaration order; here both
        // give 0, 23, 65, 78.
        foreach (int s in Enum.GetValues(typeof(Styles)))
        {
            System.Console.WriteLine(s);
        }
    }
}
// This code example produces the following results:
//
// The  values  of  the  Colors  Enum  are:
// 0
// 1
// 2
// 3
//
// The  values  of  the  Styles  Enum  are:
// 0
// 23
// 65
// 78
#endregion GetValuesTest
