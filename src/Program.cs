using SupportRunner;

// The awaited result becomes the process exit code for callers.
return await SelfTest.Run();
