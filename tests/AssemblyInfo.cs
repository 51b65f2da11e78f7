using Xunit;

// The driver keeps process-wide state (the polling scope, the control system's version, the
// licensing server setting), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
