// A stand-in for the ValtaFen gateway, for development and tests only. The real gateway's sign-in,
// billing, speech recognition and AI answers are not rebuilt here: sign-in is a local page with a
// link, billing always answers unpaid, "recognition" only finds voiced stretches by their level, and
// answers and notes describe what the request carried. It serves exactly the calls ValtaFen.Core
// and the Windows program make, computes every answer from the request and its memory, and keeps
// everything in memory: a restart forgets all accounts, tokens and sessions.
// Start: dotnet run --project stubs/Gateway [--urls https://localhost:5001]
ValtaFen.StandIn.StandIn.Build(args).Run();
