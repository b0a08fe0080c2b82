// The game's effect: position, clip plane, a shade per face direction under the vertex colour, and fog.
float4x4 worldViewProjection;
float3 clipPlanePoint;
float3 clipPlaneNormal;
float3 cameraPosition;
float fogStart;
float fogEnd;
float4 bgColour;

struct VertexShaderInput
{
    float4 Position : POSITION0;
    float4 Color : COLOR0;
};

struct VertexShaderOutput
{
    float4 Position : SV_POSITION;
    float4 Color : COLOR0;
    float3 WorldPosition : TEXCOORD0;
};

VertexShaderOutput MainVS(in VertexShaderInput input)
{
    VertexShaderOutput output;
    output.Position = mul(input.Position, worldViewProjection);
    output.Color = input.Color;
    output.WorldPosition = input.Position.xyz;
    return output;
}

float4 MainPS(VertexShaderOutput input) : COLOR
{
    // pixels behind the clip plane are dropped; a zero normal drops none
    clip(dot(input.WorldPosition - clipPlanePoint, clipPlaneNormal));

    // walls along x, walls along z, floor and ceiling each get their own shade
    float3 normal = abs(normalize(cross(ddx(input.WorldPosition), ddy(input.WorldPosition))));
    float shade = normal.y > 0.5 ? (input.WorldPosition.y < 0 ? 0.15 : 0.3) : (normal.x > normal.z ? 0.6 : 0.45);
    float3 colour = lerp(shade.xxx, input.Color.rgb, max(input.Color.r, max(input.Color.g, input.Color.b)));

    float fog = saturate((distance(input.WorldPosition, cameraPosition) - fogStart) / (fogEnd - fogStart));
    return float4(lerp(colour, bgColour.rgb, fog), 1);
}

technique BasicColorDrawing
{
    pass P0
    {
        VertexShader = compile vs_3_0 MainVS();
        PixelShader = compile ps_3_0 MainPS();
    }
};
