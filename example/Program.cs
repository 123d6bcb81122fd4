// Usage: dotnet run --project example -- <apiUrl> <tenant> <apiKey> <mobile> <pdf>
using WhatsApp;

var baileys = new Baileys(args[0], args[1], args[2]);
Console.WriteLine($"Validate_Key: {await baileys.Validate_Key()} ClientID: {baileys.ClientID}");
// A null ClientID after Validate_Key ends the run before any session is opened.
if (baileys.ClientID == null) return;

// Connect is started without awaiting, so the loop below can print the QR while Connect is still
// waiting for the scan.
var connect = baileys.Connect();
while (baileys.qr == "" && !connect.IsCompleted) await Task.Delay(500);
// If Connect ended before any QR appeared, nothing is printed here.
if (baileys.qr != "") Console.WriteLine($"QR: {baileys.qr}\nWaiting for the phone to scan it...");
// Returns once Connect finishes, which the scan of the printed QR lets happen.
await connect;
Console.WriteLine($"ConnectionStatus: {baileys.ConnectionStatus} ({baileys.ConnectionStatusDesc})");
Console.WriteLine($"Check: {await baileys.Check()}");

Console.WriteLine($"SendMessage: {await baileys.SendMessage(args[3], "Hello from WhatsAppLib")}");
Console.WriteLine($"SendFile: {await baileys.SendFile(args[3], args[4], "A PDF from WhatsAppLib")}");
Console.WriteLine($"Logout: {await baileys.Logout()}");
