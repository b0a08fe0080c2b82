// Stand-in for MonoGame's effect compiler (mgfxc), which on Linux needs Wine and Windows' DirectX shader compiler.
// It compiles an HLSL effect to GLSL with Debian's glslangValidator and spirv-cross, and writes it as a
// MonoGame 3.8.3 DesktopGL effect (.xnb). One technique with one pass, no samplers.
// Usage: EffectCompiler <effect.fx> <effect.xnb>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EffectCompiler {
    public static class Program {
        static readonly Dictionary<string, byte> usages = new Dictionary<string, byte> {
            { "POSITION", 0 }, { "COLOR", 1 }, { "TEXCOORD", 2 }, { "NORMAL", 3 },
        };

        static string Run(string tool, string arguments) {
            using Process process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception(tool + " failed:\n" + output + error);
            return output;
        }

        // compiles one stage; returns its GLSL and spirv-cross's reflection of it
        static Tuple<string, JsonElement> CompileStage(string hlsl, string stage, string entry) {
            string spirv = hlsl + "." + stage + ".spv";
            Run("glslangValidator", $"-D -V -S {stage} -e {entry} -o \"{spirv}\" \"{hlsl}\"");
            JsonElement reflection = JsonDocument.Parse(Run("spirv-cross", $"\"{spirv}\" --reflect")).RootElement;
            // varyings link by name in GLSL 1.20, so both stages name each location alike
            bool vertex = stage == "vert";
            string renames = string.Concat((reflection.TryGetProperty(vertex ? "outputs" : "inputs", out JsonElement varyings) ? varyings.EnumerateArray() : Enumerable.Empty<JsonElement>())
                .Select(x => $" --rename-interface-variable {(vertex ? "out" : "in")} {x.GetProperty("location")} varying{x.GetProperty("location")}"));
            string glsl = Run("spirv-cross", $"\"{spirv}\" --version 120 --flatten-ubo{(vertex ? " --fixup-clipspace" : "")}{renames}");
            if (vertex) {
                // MonoGame sets posFixup to flip render targets and shift by half a pixel
                int end = glsl.LastIndexOf('}');
                glsl = glsl.Substring(0, end) + "    gl_Position.y = gl_Position.y * posFixup.y;\n    gl_Position.xy += posFixup.zw * gl_Position.ww;\n" + glsl.Substring(end);
                int main = glsl.IndexOf("void main()");
                glsl = glsl.Substring(0, main) + "uniform vec4 posFixup;\n\n" + glsl.Substring(main);
            }
            return new Tuple<string, JsonElement>(glsl, reflection);
        }

        static void WriteShader(BinaryWriter writer, bool vertex, Tuple<string, JsonElement> shader, string source) {
            byte[] code = Encoding.ASCII.GetBytes(shader.Item1);
            writer.Write(vertex);
            writer.Write(code.Length);
            writer.Write(code);
            // Every shader is written with no samplers, so a texture parameter in the effect gets
            // no sampler binding, whereas mgfxc writes one entry for each sampler a shader uses.
            writer.Write((byte)0); // samplers
            bool hasBuffer = Regex.IsMatch(shader.Item1, @"uniform vec4 \w+\[");
            writer.Write((byte)(hasBuffer ? 1 : 0));
            if (hasBuffer) writer.Write((byte)0);
            JsonElement[] attributes = vertex && shader.Item2.TryGetProperty("inputs", out JsonElement inputs) ? inputs.EnumerateArray().ToArray() : new JsonElement[0];
            writer.Write((byte)attributes.Length);
            foreach (JsonElement attribute in attributes) {
                string name = attribute.GetProperty("name").GetString();
                // the usage comes from the semantic that the struct member is declared with, e.g. "Position : POSITION0"
                Match semantic = Regex.Match(source, @"\b" + name.Split('.').Last() + @"\s*:\s*([A-Za-z]+?)(\d*)\s*;");
                writer.Write(name.Replace('.', '_'));
                writer.Write(usages[semantic.Groups[1].Value.ToUpperInvariant()]);
                writer.Write((byte)(semantic.Groups[2].Value == "" ? 0 : int.Parse(semantic.Groups[2].Value)));
                writer.Write((short)0);
            }
        }

        static int Main(string[] args) {
            string source = File.ReadAllText(args[0]);
            // Only the first technique and its first pass are read, and the technique block must
            // contain exactly one pass, whereas mgfxc accepts several techniques, each with
            // several passes.
            Match technique = Regex.Match(source, @"technique\s+(\w+)\s*\{\s*pass\s+(\w+)\s*\{(.*?)\}\s*\}\s*;?", RegexOptions.Singleline);
            string vertexEntry = Regex.Match(technique.Groups[3].Value, @"VertexShader\s*=\s*compile\s+\w+\s+(\w+)").Groups[1].Value;
            string pixelEntry = Regex.Match(technique.Groups[3].Value, @"PixelShader\s*=\s*compile\s+\w+\s+(\w+)").Groups[1].Value;

            string hlsl = Path.Combine(Directory.CreateTempSubdirectory("effect").FullName, "effect.hlsl");
            File.WriteAllText(hlsl, source.Remove(technique.Index, technique.Length));
            var vertexShader = CompileStage(hlsl, "vert", vertexEntry);
            var pixelShader = CompileStage(hlsl, "frag", pixelEntry);
            Directory.Delete(Path.GetDirectoryName(hlsl), true);

            // every parameter is a member of the one constant buffer, $Global
            JsonElement reflection = vertexShader.Item2;
            JsonElement buffer = reflection.GetProperty("ubos")[0];
            JsonElement[] members = reflection.GetProperty("types").GetProperty(buffer.GetProperty("type").GetString()).GetProperty("members").EnumerateArray().ToArray();

            MemoryStream body = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8, true)) {
                writer.Write(1);
                writer.Write(Regex.Match(vertexShader.Item1, @"uniform vec4 (\w+)\[").Groups[1].Value);
                writer.Write((short)buffer.GetProperty("block_size").GetInt32());
                writer.Write(members.Length);
                for (int i = 0; i < members.Length; i++) {
                    writer.Write(i);
                    writer.Write((ushort)members[i].GetProperty("offset").GetInt32());
                }

                writer.Write(2);
                WriteShader(writer, true, vertexShader, source);
                WriteShader(writer, false, pixelShader, source);

                writer.Write(members.Length);
                foreach (JsonElement member in members) {
                    string type = member.GetProperty("type").GetString();
                    int columns = type == "float" ? 1 : type[^1] - '0';
                    int rows = type.StartsWith("mat") ? columns : 1;
                    writer.Write((byte)(type.StartsWith("mat") ? 2 : type == "float" ? 0 : 1)); // matrix, scalar or vector
                    writer.Write((byte)3); // single
                    writer.Write(member.GetProperty("name").GetString());
                    writer.Write("");
                    writer.Write(0);
                    writer.Write((byte)rows);
                    writer.Write((byte)columns);
                    writer.Write(0);
                    writer.Write(0);
                    // Every parameter's default value is written as zeros, so initializers in the
                    // .fx source are lost, whereas mgfxc stores the values the effect declares.
                    for (int j = 0; j < rows * columns; j++) writer.Write(0f);
                }

                writer.Write(1);
                writer.Write(technique.Groups[1].Value);
                writer.Write(0);
                writer.Write(1);
                writer.Write(technique.Groups[2].Value);
                writer.Write(0);
                writer.Write(0);
                writer.Write(1);
                // The pass is written with no blend, depth-stencil or rasterizer state, whereas
                // mgfxc writes whichever of these states the pass sets.
                writer.Write(false);
                writer.Write(false);
                writer.Write(false);
            }

            MemoryStream effect = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(effect, Encoding.UTF8, true)) {
                writer.Write(Encoding.ASCII.GetBytes("MGFX"));
                writer.Write((byte)10);
                writer.Write((byte)0); // OpenGL
                writer.Write(BitConverter.ToInt32(SHA256.HashData(body.ToArray()), 0)); // the effect cache's key
                writer.Write(body.ToArray());
                writer.Write(Encoding.ASCII.GetBytes("MGFX"));
            }

            string reader = "Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
            using (BinaryWriter writer = new BinaryWriter(File.Create(args[1]))) {
                writer.Write(Encoding.ASCII.GetBytes("XNBd"));
                writer.Write((byte)5);
                writer.Write((byte)0);
                writer.Write(0); // size, set below
                writer.Write7BitEncodedInt(1);
                writer.Write(reader);
                writer.Write(0);
                writer.Write7BitEncodedInt(0);
                writer.Write7BitEncodedInt(1);
                writer.Write((int)effect.Length);
                writer.Write(effect.ToArray());
                int size = (int)writer.BaseStream.Position;
                writer.Seek(6, SeekOrigin.Begin);
                writer.Write(size);
            }
            return 0;
        }
    }
}
