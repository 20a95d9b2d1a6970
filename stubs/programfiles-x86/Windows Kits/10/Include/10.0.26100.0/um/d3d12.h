/* Stand-in for the Windows SDK's d3d12.h: only the declarations Prereqs.SdkD3d12HeaderOk looks for. */
typedef struct ID3D12DescriptorHeap ID3D12DescriptorHeap;
typedef struct D3D12_CPU_DESCRIPTOR_HANDLE { unsigned long long ptr; } D3D12_CPU_DESCRIPTOR_HANDLE;
D3D12_CPU_DESCRIPTOR_HANDLE *(*GetCPUDescriptorHandleForHeapStart)(ID3D12DescriptorHeap *This, D3D12_CPU_DESCRIPTOR_HANDLE *RetVal);
typedef enum D3D12_FEATURE { D3D12_FEATURE_D3D12_OPTIONS13 } D3D12_FEATURE;
typedef enum D3D12_BLEND { D3D12_BLEND_ALPHA_FACTOR } D3D12_BLEND;
