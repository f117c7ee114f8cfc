// Voxelizes the triangles into VolumeTexture: each triangle is projected along the dominant axis of its normal,
// and each pixel it covers, with its depth, is turned back into the voxel it stands in.

cbuffer ConstantBuffer
{
    row_major float4x4 World;   // SlimDX's Matrix: row vectors
    int VolumeDim;
};

RWTexture3D<uint> VolumeTexture;

struct VS_IN
{
    float3 Pos : POSITION;
};

struct GS_IN
{
    float3 Pos : TEXCOORD0;     // in [-1, 1] on each axis
};

struct PS_IN
{
    float4 Pos : SV_Position;
    nointerpolation uint Axis : TEXCOORD0;
};

GS_IN VS(VS_IN input)
{
    GS_IN output;
    output.Pos = mul(float4(input.Pos, 1.0f), World).xyz;
    return output;
}

// the volume's axes in the order that puts 'axis' last, as depth
float3 Project(float3 p, uint axis)
{
    if (axis == 0)
        return p.yzx;
    if (axis == 1)
        return p.zxy;
    return p;
}

[maxvertexcount(3)]
void GS(triangle GS_IN input[3], inout TriangleStream<PS_IN> stream)
{
    float3 n = abs(cross(input[1].Pos - input[0].Pos, input[2].Pos - input[0].Pos));
    uint axis = 2;
    if (n.x >= n.y && n.x >= n.z)
        axis = 0;
    else if (n.y >= n.z)
        axis = 1;

    for (uint i = 0; i < 3; i++)
    {
        float3 p = Project(input[i].Pos, axis);
        PS_IN output;
        output.Pos = float4(p.xy, p.z * 0.5f + 0.5f, 1.0f);
        output.Axis = axis;
        stream.Append(output);
    }
    stream.RestartStrip();
}

float4 PS(PS_IN input) : SV_Target
{
    // the pixel and its depth in voxels, 0 to VolumeDim - 1; the viewport's rows run down
    int3 p = (int3)float3(input.Pos.xy, input.Pos.z * VolumeDim);
    p.y = VolumeDim - 1 - p.y;
    uint3 q = (uint3)clamp(p, 0, VolumeDim - 1);

    // back to the volume's axes
    uint3 voxel = q;
    if (input.Axis == 0)
        voxel = q.zxy;
    else if (input.Axis == 1)
        voxel = q.yzx;
    VolumeTexture[voxel] = 1;
    return float4(0.0f, 0.0f, 0.0f, 0.0f);
}

technique11 Voxelize
{
    pass P0
    {
        SetVertexShader(CompileShader(vs_5_0, VS()));
        SetGeometryShader(CompileShader(gs_5_0, GS()));
        SetPixelShader(CompileShader(ps_5_0, PS()));
    }
}
