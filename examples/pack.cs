// Packs a payload folder onto a host binary: dotnet run examples/pack.cs -- HOST PAYLOAD OUTPUT VERSION PLATFORM ENTRYPOINT
#:project ../src/Rallaria.Foundation/Rallaria.Foundation.csproj
using Rallaria.Foundation;

if (args.Length != 6)
{
    Console.Error.WriteLine("usage: pack.cs HOST PAYLOAD OUTPUT VERSION PLATFORM ENTRYPOINT");
    return 2;
}
await Bundle.PackAsync(args[0], args[1], args[2], args[3], args[4], args[5]);
Console.WriteLine("packed " + args[2]);
return 0;
