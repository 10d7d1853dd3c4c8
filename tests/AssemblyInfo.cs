// One process holds the patches and the plugin's static state: the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
