/*
 * Puts one ToastState around the child content as a fixed cascading value and renders a
 * ToastViewport for that state after the content. The state is created at initialization and
 * disposed with the component.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public class ToastHost : LocalizedComponent, IDisposable
{
	[Parameter] public RenderFragment? ChildContent { get; set; }
	[Parameter] public TimeProvider Clock { get; set; } = TimeProvider.System;
	ToastState? state;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<CascadingValue<ToastState>>(0);
		builder.AddComponentParameter(1, "Value", state);
		// Fixed, because the state object is never replaced once created.
		builder.AddComponentParameter(2, "IsFixed", true);
		builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
		{
			content.AddContent(4, ChildContent);
			content.OpenComponent<ToastViewport>(5);
			content.AddComponentParameter(6, "State", state);
			content.CloseComponent();
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Clock is read only here, so a later change to the parameter has no effect.
	/// </summary>
	protected override void OnInitialized() => state = new(Clock);
	public void Dispose() => state?.Dispose();
}
