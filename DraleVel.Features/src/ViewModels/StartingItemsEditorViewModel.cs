/*
 * Row view models for a starting-items screen: a checkbox row for each item and a consumable row
 * whose amount is typed as text. The typed amount is checked against 0-99 through
 * INotifyDataErrorInfo, so a bound view can highlight bad input and callers can check HasErrors
 * before saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

public partial class StartingItemRowViewModel : ObservableObject
{
	public string Name { get; }
	[ObservableProperty] private bool _isChecked;

	public StartingItemRowViewModel(string name, bool isChecked)
	{
		Name = name;
		_isChecked = isChecked;
	}
}

public class StartingConsumableRowViewModel : ObservableObject, INotifyDataErrorInfo
{
	public string Name { get; }

	public StartingConsumableRowViewModel(string name, int value)
	{
		Name = name;
		// The starting value skips validation, so an out-of-range value passed in shows no error
		// until the text is edited.
		_valueText = value.ToString();
	}

	private string _valueText;
	/// <summary>0-99 only.</summary>
	public string ValueText
	{
		get => _valueText;
		set => SetValueText(value);
	}

	private readonly Dictionary<string, string> _errorsByProperty = new();

	/// <summary>
	/// The text is kept even when it is invalid so the user's typing is not lost: "100" and "5a"
	/// are stored and flagged, while "07" parses to 7 and passes.
	/// </summary>
	private void SetValueText(string value)
	{
		_valueText = value;
		OnPropertyChanged(nameof(ValueText));
		if (int.TryParse(value, out var number) && number >= 0 && number <= 99)
		{
			SetError(nameof(ValueText), null);
		}
		else
		{
			SetError(nameof(ValueText), "Must be a whole number from 0-99.");
		}
	}

	private void SetError(string propertyName, string? error)
	{
		if (error == null)
		{
			// ErrorsChanged fires only if an error was actually removed, so a valid edit on a
			// valid row raises nothing, whereas setting an error always raises it, even when the
			// message is unchanged.
			if (_errorsByProperty.Remove(propertyName))
				ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
		}
		else
		{
			_errorsByProperty[propertyName] = error;
			ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
		}
	}

	/// <summary>Whether anything on this row (currently just ValueText) is invalid.</summary>
	public bool HasErrors => _errorsByProperty.Count > 0;

	public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

	public IEnumerable GetErrors(string? propertyName)
	{
		// A null or unknown property name returns an empty sequence rather than all of the errors.
		if (propertyName == null || !_errorsByProperty.TryGetValue(propertyName, out var error))
			return Array.Empty<string>();
		return new[] { error };
	}
}
