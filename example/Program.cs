using System;

// dotnet run --project example -- <host> <contextType> <contextValue> <sellerNip> <invoiceHash> <certPath> <keyPath> [keyPassword]
var signer = new KsefLinkForQrSigner();
Console.WriteLine(signer.GenerateKsefUrl(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args.Length > 7 ? args[7] : null));
