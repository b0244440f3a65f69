<?xml version="1.0" encoding="utf-8"?>
<!-- CorelDRAW reads this file from the add-in's folder (Addons\VallaBex) and adds the VallaBex docker:
     a WPF item hosting VallaBex.Addin.ControlUI, inside the docker whose guid is DockerGuid
     (src/ControlUI.BaskiNestPicker.cs), which ShowDocker opens, and the check button that shows it
     (UserUI.xslt puts it at the end of Window > Dockers). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true" />
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="9d9c03e6-75b3-4bfa-aaa1-45c73b38c0f2" type="checkButton"
                check="*Docker('735cab5d-010d-4847-b430-ea9153a4085d')"
                dynamicCategory="2cc24a3e-fe24-4708-9a74-9c75406eebcd" userCaption="VallaBex" enable="true"/>
      <itemData guid="5dfc1d6a-1c45-48c2-8800-10671bf9b3af" type="wpfhost"
                hostedType="Addons\VallaBex\VallaBex.Addin.dll,VallaBex.Addin.ControlUI" enable="true"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="735cab5d-010d-4847-b430-ea9153a4085d" userCaption="VallaBex" wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="5dfc1d6a-1c45-48c2-8800-10671bf9b3af"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
