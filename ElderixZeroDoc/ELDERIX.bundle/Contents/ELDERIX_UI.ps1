# DWG Sheet Stream: the window that batch converts PDF drawings to DWG, joining the engines
# (ELDERIX.Engines.bin beside this script) to AutoCAD through COM. Windows PowerShell 5.1.
param([string]$AcadProgId = 'AutoCAD.Application')

Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing
[void][Reflection.Assembly]::LoadFrom((Join-Path $PSScriptRoot 'ELDERIX.Engines.bin'))

$form = New-Object Windows.Forms.Form -Property @{ Text = 'DWG Sheet Stream'; ClientSize = '620,480'; StartPosition = 'CenterScreen' }
$files = New-Object Windows.Forms.ListBox -Property @{ Location = '10,10'; Size = '495,150'; SelectionMode = 'MultiExtended'; HorizontalScrollbar = $true }
$add = New-Object Windows.Forms.Button -Property @{ Text = 'Add...'; Location = '515,10'; Size = '95,28' }
$remove = New-Object Windows.Forms.Button -Property @{ Text = 'Remove'; Location = '515,44'; Size = '95,28' }
$engineLabel = New-Object Windows.Forms.Label -Property @{ Text = 'Engine:'; Location = '10,175'; AutoSize = $true }
$engine = New-Object Windows.Forms.ComboBox -Property @{ Location = '80,172'; Size = '330,24'; DropDownStyle = 'DropDownList'; DisplayMember = 'DisplayName' }
$pageLabel = New-Object Windows.Forms.Label -Property @{ Text = 'Page:'; Location = '425,175'; AutoSize = $true }
$page = New-Object Windows.Forms.NumericUpDown -Property @{ Location = '470,172'; Size = '70,24'; Minimum = 1; Maximum = 9999; Value = 1 }
$blocks = New-Object Windows.Forms.CheckBox -Property @{ Text = 'Detect repeated symbols as blocks'; Location = '10,205'; AutoSize = $true }
$convert = New-Object Windows.Forms.Button -Property @{ Text = 'Convert'; Location = '515,200'; Size = '95,28' }
$log = New-Object Windows.Forms.TextBox -Property @{ Location = '10,240'; Size = '600,230'; Multiline = $true; ReadOnly = $true; ScrollBars = 'Vertical' }
$form.Controls.AddRange(@($files, $add, $remove, $engineLabel, $engine, $pageLabel, $page, $blocks, $convert, $log))
foreach ($e in [Elderix.Engines.PdfConversionEngineRegistry]::GetAll()) { [void]$engine.Items.Add($e) }
$engine.SelectedIndex = 0

function Write-Log([string]$text) {
    $log.AppendText($text + [Environment]::NewLine)
    [Windows.Forms.Application]::DoEvents()
}

function Get-Acad {
    try { $acad = [Runtime.InteropServices.Marshal]::GetActiveObject($AcadProgId) }
    catch { $acad = New-Object -ComObject $AcadProgId }
    $acad.Visible = $true
    return $acad
}

# One PDF page to a DWG beside the PDF: "<name>.dwg", or "<name>-p<page>.dwg" after the first page.
function Convert-Pdf($acad, $engine, [string]$pdf, [int]$pageNumber, [bool]$detectBlocks) {
    $name = [IO.Path]::GetFileNameWithoutExtension($pdf)
    if ($pageNumber -gt 1) { $name += "-p$pageNumber" }
    $base = Join-Path ([IO.Path]::GetDirectoryName($pdf)) $name
    $temp = New-Object Collections.Generic.List[string]
    try {
        $ctx = New-Object Elderix.Engines.ConversionContext($engine.EngineId, 2540, $pageNumber)
        $ctx.PdfPath = $pdf
        # Detection alone only finds the symbols; creating them is what makes blocks.
        $ctx.BlockDetectRepeated = $detectBlocks
        $ctx.BlockCreateAuto = $detectBlocks
        $engine.Initialize($ctx)
        Write-Log '  reading the page'
        $result = $engine.ConvertPdf((New-Object Elderix.Engines.ConversionRequest($pdf, $pageNumber, 2540)))
        if (-not $result.Success) { Write-Log "  failed: $($result.ErrorMessage)"; return }
        $engine.CleanupGeometry($ctx, $result.Document)
        if ($result.UseNativeAcadImport) {
            $source = $pdf
            $repaired = Join-Path ([IO.Path]::GetTempPath()) ([IO.Path]::GetRandomFileName() + '.pdf')
            $temp.Add($repaired)
            $note = ''
            if ([Elderix.Engines.PdfRepair]::TryRepairPage($pdf, $pageNumber, $repaired, $true, [ref]$note)) { $source = $repaired }
            if ($note) { Write-Log "  $note" }
            Write-Log '  importing the page with -PDFIMPORT'
            $doc = $acad.Documents.Add()
            $fileDia = $doc.GetVariable('FILEDIA')
            $doc.SetVariable('FILEDIA', 0)
            $doc.SendCommand("_.-PDFIMPORT`n_F`n""$source""`n$pageNumber`n0,0`n1`n0`n")
            $doc.SetVariable('FILEDIA', $fileDia)
            $output = $engine.GenerateOutput($ctx, $result.Document, $base)
        } else {
            $dxf = Join-Path ([IO.Path]::GetTempPath()) ($name + '.dxf')
            $temp.Add($dxf)
            Write-Log '  writing the DXF'
            $output = $engine.GenerateOutput($ctx, $result.Document, $dxf)
            if (-not $output.Success) { Write-Log "  failed: $($output.ErrorMessage)"; return }
            $doc = $acad.Documents.Open($dxf)
        }
        if ($output.BlockLispPath) {
            $temp.Add($output.BlockLispPath)
            Write-Log '  placing blocks and images'
            $doc.SendCommand("(load ""$($output.BlockLispPath.Replace('\', '/'))"")`n")
        }
        $doc.SaveAs($base + '.dwg')
        $doc.Close($false)
        Write-Log "  $($ctx.Notes)"
        Write-Log "  saved $base.dwg"
    } catch {
        Write-Log "  error: $($_.Exception.Message)"
    } finally {
        foreach ($f in $temp) { Remove-Item -LiteralPath $f -Force -ErrorAction SilentlyContinue }
    }
}

$add.Add_Click({
    $dialog = New-Object Windows.Forms.OpenFileDialog -Property @{ Filter = 'PDF drawings (*.pdf)|*.pdf'; Multiselect = $true }
    if ($dialog.ShowDialog($form) -eq 'OK') { foreach ($f in $dialog.FileNames) { if (-not $files.Items.Contains($f)) { [void]$files.Items.Add($f) } } }
})

$remove.Add_Click({
    foreach ($f in @($files.SelectedItems)) { $files.Items.Remove($f) }
})

$convert.Add_Click({
    if ($files.Items.Count -eq 0) { Write-Log 'Add the PDF files to convert first.'; return }
    $convert.Enabled = $false
    try {
        Write-Log "Connecting to $AcadProgId"
        $acad = Get-Acad
        foreach ($pdf in @($files.Items)) {
            Write-Log $pdf
            Convert-Pdf $acad $engine.SelectedItem $pdf ([int]$page.Value) $blocks.Checked
        }
        Write-Log 'Done.'
    } catch {
        Write-Log "error: $($_.Exception.Message)"
    } finally {
        $convert.Enabled = $true
    }
})

[void]$form.ShowDialog()
