# Completion list of the expression editor. The designer replaces {{TYPE}} with a type ([string],
# [System.IO.File]), a variable's name, or, for a class, the quoted start of a type name
# ('[System.IO'); {{MEMBERS}} with the quoted member chain that follows a variable ('Rows;Get;Item',
# where Get and Item stand for an indexer) or ""; {{ISSTATIC}} and {{ISCLASS}} with True or False.
# Output: one text that holds the {{GetIntellisense}} marker, then a line "Name|Type|Description" for
# each property, the line ---, one for each method, and after {{Classes}} the namespaces and classes.
& {
    $source = @'
{{TYPE}}
'@
    $chain = {{MEMBERS}}
    $isStatic = '{{ISSTATIC}}' -eq 'True'
    $isClass = '{{ISCLASS}}' -eq 'True'
    $lines = New-Object 'System.Collections.Generic.List[string]'
    $lines.Add('{{GetIntellisense}}')
    try
    {
        $source = $source.Trim()
        if ($isClass)
        {
            # The next part of the name after the prefix: a namespace or a class (List for List`1).
            $prefix = $source.Substring(1, $source.Length - 2).Replace("''", "'").TrimStart('[') + '.'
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
                        $names[$name] = 'namespace|' + $fullName.Substring(0, $prefix.Length + $name.Length)
                    }
                    else
                    {
                        $names[$rest.Split('`')[0]] = 'class|' + $fullName
                    }
                }
            }
            $lines.Add('{{Classes}}')
            foreach ($name in ($names.Keys | Sort-Object))
            {
                $lines.Add($name + '|' + $names[$name])
            }
            return
        }

        # A type literal names the type; a bare name is a variable of the session.
        $type = $null
        if ($source.StartsWith('[') -and $source.EndsWith(']'))
        {
            $type = $source.Substring(1, $source.Length - 2) -as [type]
        }
        else
        {
            $value = Get-Variable -Name $source -Scope Global -ValueOnly -ErrorAction SilentlyContinue
            if ($null -ne $value) { $type = $value.GetType() }
        }

        # Each member of the chain leads to the type of its property or the return type of its
        # method; Get and Item are skipped where the type has no such member.
        foreach ($name in "$chain".Split(';'))
        {
            if (-not $name -or $null -eq $type) { continue }
            $property = $type.GetProperties() | Where-Object { $_.Name -eq $name } | Select-Object -First 1
            $method = $type.GetMethods() | Where-Object { $_.Name -eq $name } | Select-Object -First 1
            if ($property) { $type = $property.PropertyType }
            elseif ($method) { $type = $method.ReturnType }
            elseif ($name -ne 'Get' -and $name -ne 'Item') { $type = $null }
        }
        if ($null -eq $type) { return }

        if ($isStatic) { $flags = [Reflection.BindingFlags]'Public, Static' }
        else { $flags = [Reflection.BindingFlags]'Public, Instance' }
        foreach ($group in $type.GetProperties($flags) | Group-Object Name | Sort-Object Name)
        {
            $property = $group.Group[0]
            $lines.Add($property.Name + '|' + $property.PropertyType.Name + '|' + $property.PropertyType + ' ' + $property.Name)
        }
        $lines.Add('---')
        foreach ($group in $type.GetMethods($flags) | Where-Object { -not $_.IsSpecialName } | Group-Object Name | Sort-Object Name)
        {
            $method = $group.Group[0]
            $lines.Add($method.Name + '|' + $method.ReturnType.Name + '|' + (($group.Group | ForEach-Object { $_.ToString() }) -join '; '))
        }
    }
    catch
    {
    }
    finally
    {
        $lines -join [Environment]::NewLine
    }
}
