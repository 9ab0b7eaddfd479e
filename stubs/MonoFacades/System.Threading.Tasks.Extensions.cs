// Stand-in for the System.Threading.Tasks.Extensions package under Mono only: Mono's mscorlib
// already holds ValueTask and its helpers, so this facade forwards them there instead of bringing a
// second ValueTask that EF Core's async calls cannot mix with Mono's System.Data. Built and copied
// over the package's file by the launcher's build when it is not on Windows.
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("4.2.0.1")]
[assembly: TypeForwardedTo(typeof(System.Threading.Tasks.ValueTask))]
[assembly: TypeForwardedTo(typeof(System.Threading.Tasks.ValueTask<>))]
[assembly: TypeForwardedTo(typeof(System.Threading.Tasks.Sources.IValueTaskSource))]
[assembly: TypeForwardedTo(typeof(System.Threading.Tasks.Sources.IValueTaskSource<>))]
[assembly: TypeForwardedTo(typeof(System.Threading.Tasks.Sources.ValueTaskSourceOnCompletedFlags))]
[assembly: TypeForwardedTo(typeof(System.Threading.Tasks.Sources.ValueTaskSourceStatus))]
[assembly: TypeForwardedTo(typeof(AsyncMethodBuilderAttribute))]
[assembly: TypeForwardedTo(typeof(AsyncValueTaskMethodBuilder))]
[assembly: TypeForwardedTo(typeof(AsyncValueTaskMethodBuilder<>))]
[assembly: TypeForwardedTo(typeof(ConfiguredValueTaskAwaitable))]
[assembly: TypeForwardedTo(typeof(ConfiguredValueTaskAwaitable<>))]
[assembly: TypeForwardedTo(typeof(ValueTaskAwaiter))]
[assembly: TypeForwardedTo(typeof(ValueTaskAwaiter<>))]
