// Top-level entry: runs WorkerProgram.RunAsync with the arguments and returns its exit code.
return await LorbeZo.Local.Worker.WorkerProgram.RunAsync(args);
