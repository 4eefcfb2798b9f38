// The start: a console program that plays the game's part. It builds the plain level and the local character,
// hands the mod to the loader stand-in, then runs one frame per input line read from stdin, until the input ends.
var host = Host.Start(args);
string line;
while ((line = System.Console.ReadLine()) != null) host.Line(line);
