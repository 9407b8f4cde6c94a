# Completion list of the console (local or on the robot). The designer replaces {{TYPE}} with the
# expression before the caret ($a.b, [System.IO.File]) or, for a class, with the quoted start of a
# type name ('[System.IO'), and {{ISSTATIC}} and {{ISCLASS}} with True or False.
# Output: one text that holds the {{GetIntellisense}} marker, then a line "Name|Definition" for each
# property, the line ---, one for each method, and after {{Classes}} the namespaces and classes.
& {
    $isStatic = '{{ISSTATIC}}' -eq 'True'
    $isClass = '{{ISCLASS}}' -eq 'True'
    $lines = New-Object 'System.Collections.Generic.List[string]'
    $lines.Add('{{GetIntellisense}}')
    try
    {
        $value = {{TYPE}}
        if ($isClass)
        {
            # The next part of the name after the prefix: a namespace or a class (List for List`1).
            $prefix = "$value".TrimStart('[') + '.'
            $names = @{}
            foreach ($assembly in [AppDomain]::CurrentDomain.GetAssemblies())
            {
                try { $types = $assembly.GetExportedTypes() } catch { continue }
                foreach ($type in $types)
                {
                    $fullName = $type.FullName
                    if ($type.IsNested -or -not $fullName -or -not $fullName.StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase)) { continue }
                    $rest = $fullName.Substring($prefix.Length)
                    if ($rest.Contains('.'))
                    {
                        $name = $rest.Split('.')[0]
                        $names[$name] = $fullName.Substring(0, $prefix.Length + $name.Length)
                    }
                    else
                    {
                        $names[$rest.Split('`')[0]] = $fullName
                    }
                }
            }
            $lines.Add('{{Classes}}')
            foreach ($name in ($names.Keys | Sort-Object))
            {
                $lines.Add($name + '|' + $names[$name])
            }
        }
        elseif ($null -ne $value)
        {
            $members = Get-Member -InputObject $value -Static:$isStatic
            foreach ($member in $members | Where-Object { $_.MemberType -like '*Property' })
            {
                $lines.Add($member.Name + '|' + $member.Definition)
            }
            $lines.Add('---')
            foreach ($member in $members | Where-Object { $_.MemberType -like '*Method' })
            {
                $lines.Add($member.Name + '|' + $member.Definition)
            }
        }
    }
    catch
    {
    }
    $lines -join [Environment]::NewLine
}
