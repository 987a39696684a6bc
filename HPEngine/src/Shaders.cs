using SDL;

namespace HPEngine;

// prebuilt shader blobs per GPU backend: which formats ship, which one a device takes,
// and loading the embedded blob for a set's stage
static class Shaders
{
	// the backend formats the build produces and ships
	public const SDL_GPUShaderFormat Supported = SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV | SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL | SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_MSL;

	// the first built format the device accepts, none if it takes none of them
	public static SDL_GPUShaderFormat Pick(SDL_GPUShaderFormat device)
	{
		// The order sets the preference: a device that accepts several built formats gets SPIR-V,
		// then DXIL, then MSL.
		foreach (var c in new[] { SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV, SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL,
			SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_MSL })
			if ((device & c) != 0) return c;
		// Zero means none of the shipped formats fits this device, and Load throws if given it.
		return 0;
	}

	// the embedded blob of a shader set's stage in the given format
	public static byte[] Load(string set, string stage, SDL_GPUShaderFormat fmt)
	{
		var ext = fmt switch {
			SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV => "spv",
			SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL => "dxil",
			SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_MSL => "msl",
			_ => throw new ArgumentException($"shader format {fmt} is not built"),
		};
		// logical resource name the project embeds the blobs under
		string name = $"HPEngine.shaders.{set}.{stage}.{ext}";
		// A missing resource throws instead of yielding an empty blob, so shaders left out of the
		// build fail here at load.
		using var rd = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
			?? throw new InvalidOperationException($"no embedded blob {name} (shaders/build.sh)");
		using var ms = new System.IO.MemoryStream();
		rd.CopyTo(ms);
		return ms.ToArray();
	}

	// display name of a format
	public static string Name(SDL_GPUShaderFormat fmt) => fmt switch {
		SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_SPIRV => "SPIR-V",
		SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_DXIL => "DXIL",
		SDL_GPUShaderFormat.SDL_GPU_SHADERFORMAT_MSL => "MSL",
		var x => x.ToString(),
	};
}
