using System;
using System.IO;
using Fhir3;

// Reads a consultation bundle, applies the operation ($astext or $aspdf) and prints the result.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Fhir3Example <bundle.json> [$astext|$aspdf]");
    return 1;
}
var bundle = File.ReadAllText(args[0]).ToBundle();
Console.WriteLine(bundle.ApplyOperation(args.Length > 1 ? args[1] : null).ToJson());
return 0;
